using System;
using System.IO;
using System.Threading.Tasks;

using BriviNex.PicoOpc.UA.Internal;

namespace BriviNex.PicoOpc.UA
{
    partial class Client
    {
        #region Level 3 - Service (OPC UA Local Services)
        // +- Attribute Services
        // +- Discovery Services
        // +- NodeManagement Services
        // +- Query Services
        // +- Subscription Services
        // +- View Services
        // +- Session Services
        // +- Secure Channel Services
        // +- CONNECTION AND TRANSPORT PROTOCOL LAYER

        private void SetupServices()
        {
            // Setup request handle
            _requestHandle = 0;

            // Security providing elements
            _secureChannelId = 0;
            // Both IDs stay 0 until the open secure channel response assigns them, and the open
            // request is sent with these values.
            _securityTokenId = 0;
        }

        /// <summary>
        /// SetupServices must run before the channel opens, because the open response is checked
        /// against request handle 0.
        /// </summary>
        private Task OpenServicesAsync(Uri uri)
        {
            // Setup services
            SetupServices();

            // Start to configure the secure communication
            return OpenSecureChannelAsync(uri);
        }

        private Task CloseServicesAsync()
        {
            return CloseSecureChannelAsync();
        }

        private void ReceiveResponseHeader(Stream dataStream)
        {
            // Get the header, check that the response is related to our request
            var (responseRequestHandle, serviceResult) = ReadResponseHeader(dataStream);
            if (responseRequestHandle != _requestHandle)
            {
                throw new ApplicationException("Request handle mismatch.");
            }
            // The top bit of a status code marks severity Bad. Good and uncertain results pass.
            if ((serviceResult & 0x80000000) != 0)
            {
                throw new ApplicationException($"Service result: {serviceResult:X8}.");
            }
        }

        private async Task<Stream> ReceiveServiceResponseAsync(uint expectedMessageType)
        {
            // Get message and check message type
            Stream dataStream = await this.ReceiveMessageAndCheckAsync("MSG", true);

            // Secure channel response
            this.ReceiveSecureChannelResponse(dataStream);

            // Node ID for message type
            this.ReceiveMessageTypeId(dataStream, expectedMessageType);

            // Response header
            this.ReceiveResponseHeader(dataStream);

            return dataStream;
        }

        /// <summary>
        /// The handle is incremented before use, so service requests start at 1. The open request
        /// keeps 0.
        /// </summary>
        private async Task SendServiceRequestAsync(ushort typeId, Stream requestBodyStream)
        {
            // Request header data
            _requestHandle++;

            await this.SendSecureChannelRequestAsync("MSG", typeId, _requestHandle, requestBodyStream);
        }

        private static void WriteRequestHeader(Stream stream, NodeId authenticationToken,
             uint requestHandle)
        {
            // The field order is authentication token, timestamp, request handle, return
            // diagnostics 0, a null audit entry ID, timeout hint 0, then an empty additional
            // header.
            NodeId.WriteBinary(stream, authenticationToken);
            // FILETIME counts 100-nanosecond intervals since 1601 UTC.
            stream.WriteInt64(DateTime.UtcNow.ToFileTimeUtc());
            stream.WriteUInt32(requestHandle);
            stream.WriteUInt32(0);

            // Basic request header properties
            stream.WriteString(null, MaximumStringLength);
            stream.WriteUInt32(0);
            NodeId.WriteBinary(stream, default(NodeId));
            stream.WriteByte(0);
        }

        /// <summary>
        /// The fields are timestamp, request handle, service result, diagnostics, string table and
        /// additional header. Diagnostics must be empty and the string table empty or null, because
        /// neither is decoded.
        /// </summary>
        private static (uint, uint) ReadResponseHeader(Stream stream)
        {
            stream.ReadInt64();

            // Service result
            uint requestHandle = stream.ReadUInt32();
            uint serviceResult = stream.ReadUInt32();

            // Service diagnostics
            byte serviceDiagnostics = stream.ReadFullByte();
            if (serviceDiagnostics != 0x00)
            {
                throw new ApplicationException("Service diagnostics unexpected.");
            }

            // String table
            int stringTableSize = stream.ReadInt32();
            if (stringTableSize > 0)
            {
                throw new ApplicationException("String table unexpected.");
            }

            // Additional header
            NodeId nodeId = ReadExpandedNodeId(stream);
            // Only a null additional header is accepted, and its encoding byte is then skipped.
            if (nodeId.NodeIdType != NodeIdType.Numeric || (uint)nodeId.Identifier != 0)
            {
                throw new ApplicationException("Additional header not supported.");
            }
            stream.ReadFullByte();

            return (requestHandle, serviceResult);
        }

        #endregion
    }
}
