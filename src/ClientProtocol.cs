using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using BriviNex.PicoOpc.UA.Internal;

namespace BriviNex.PicoOpc.UA
{
    partial class Client
    {
        #region Level 2 - Protocol (between services and transport)
        // +- Session Services
        // +- Secure Channel Services
        // +- CONNECTION AND TRANSPORT PROTOCOL LAYER
        // +- OPC UA TCP/IP Messages

        private async Task OpenProtocolAsync(Uri uri)
        {
            // The server must answer Hello with Acknowledge before any secure channel message is
            // sent, so these steps must stay in this order.
            await OpenTransportAsync(uri);
            await SendHelloMessageAsync(uri);
            await this.ReceiveAcknowledgeMessageAsync();
        }

        private Task CloseProtocolAsync()
        {
            return CloseTransportAsync();
        }

        private async Task ReceiveAcknowledgeMessageAsync()
        {
            // Acknowledge is a single message that is never chunked. An ERR reply here becomes an
            // exception carrying the server's status code.
            await this.ReceiveMessageAndCheckAsync("ACK", false);
        }

        /// <summary>
        /// The size counts the 8-byte header plus the body. For example, a 40-byte body is sent
        /// with size 48.
        /// </summary>
        private async Task SendMessageAsync(string messageType, char isFinal, Stream dataStream)
        {
            uint messageSize = (uint)(8 + dataStream.Length);

            // Message type
            await SendHeaderAsync(messageType, isFinal, messageSize);

            // Data
            dataStream.Seek(0, SeekOrigin.Begin);
            await dataStream.CopyToAsync(_stream);
        }

        /// <param name="isFinal">
        /// Final messageChunk. <br/>
        /// F = Final messageChunk <br/>
        /// A = Final messageChunk when this is an abort <br/>
        /// C = There are more chunks to send
        /// </param>
        private async Task SendHeaderAsync(string messageType, char isFinal, uint messageSize)
        {
            // Check message size
            if (messageSize > SendBufferSize)
            {
                // The size includes the header, so a single message can carry at most
                // SendBufferSize minus 8 body bytes.
                throw new ApplicationException("Send buffer size exceeded.");
            }

            // Header
            // The header is three ASCII type letters, one flag letter, then the total size in four
            // bytes. A type shorter than three characters makes the write throw.
            await _stream.WriteAsync(Encoding.ASCII.GetBytes(messageType), 0, 3);
            await _stream.WriteAsync(Encoding.ASCII.GetBytes(new[] { isFinal }), 0, 1);
            await _stream.WriteAsync(BitConverter.GetBytes(messageSize), 0, 4);
        }

        /// <summary>
        /// The Hello fields, in order, are protocol version 0, the receive and send buffer sizes,
        /// the maximum message size, and a chunk count of 0, which asks for no chunk limit.
        /// </summary>
        private Task SendHelloMessageAsync(Uri endpointUrl)
        {
            // Hello message
            MemoryStream dataStream = new MemoryStream();
            dataStream.WriteUInt32(0);
            dataStream.WriteUInt32(ReceiveBufferSize);
            dataStream.WriteUInt32(SendBufferSize);
            dataStream.WriteUInt32(MaxMessageSize);
            dataStream.WriteUInt32(0);
            dataStream.WriteString(endpointUrl.OriginalString, MaximumStringLength);

            return SendMessageAsync("HEL", 'F', dataStream);
        }

        #endregion

        #region Level 2 - Channel (Channel Protocol Layer)

        /// <summary>
        /// Counters start at 0 and are incremented before use, so the first request carries
        /// sequence number and request ID 1. No server sequence number is known until the first
        /// response.
        /// </summary>
        private void SetupSecureChannel()
        {
            _clientSequenceNumber = 0;
            _requestId = 0;
            _serverSequenceNumber = null;
        }

        private async Task OpenSecureChannelAsync(Uri uri)
        {
            SetupSecureChannel();

            // Open transport and receive ACK message
            await OpenProtocolAsync(uri);

            // The open request goes out with channel ID and token ID still 0. The server assigns
            // both in its response, and every later message must carry them.
            await this.SendOpenSecureChannelRequestAsync();
            var (secureChannelId, securityTokenId) = await this.ReceiveOpenSecureChannelResponseAsync();
            _secureChannelId = secureChannelId;
            _securityTokenId = securityTokenId;
        }

        /// <summary>
        /// CLO gets no response, so only the send is awaited. Send failures are swallowed so the
        /// socket is closed in every case.
        /// </summary>
        private async Task CloseSecureChannelAsync()
        {
            try
            {
                await SendCloseSecureChannelRequestAsync();
            }
            // Ignore possible exceptions here if the server does not sends a response
            catch (ApplicationException)
            {
            }
            catch (IOException)
            {
            }

            await CloseProtocolAsync();
        }

        /// <summary>
        /// The response layout is channel ID, asymmetric security header, sequence header, type ID,
        /// response header, server protocol version, then the security token.
        /// </summary>
        private async Task<(uint, uint)> ReceiveOpenSecureChannelResponseAsync()
        {
            Stream dataStream = await this.ReceiveMessageAndCheckAsync("OPN", true);
            uint secureChannelId = dataStream.ReadUInt32();
            ReadAsymmetricAlgorithmSecurityHeader(dataStream);
            this.ReceiveSequenceHeader(dataStream);
            this.ReceiveMessageTypeId(dataStream, 449);
            // The open request used request handle 0 and _requestHandle is still 0, so this check
            // passes only if the server echoes 0.
            this.ReceiveResponseHeader(dataStream);

            // ServerProtocol version
            dataStream.ReadUInt32();

            // Security token
            uint securityTokenId = ReadSecurityToken(dataStream);

            return (secureChannelId, securityTokenId);
        }

        private Task SendOpenSecureChannelRequestAsync()
        {
            // Asymmetric algorithm security header
            MemoryStream dataStream = new MemoryStream();
            // Policy None is sent with a null sender certificate and a null receiver thumbprint.
            dataStream.WriteString(
                "http://opcfoundation.org/UA/SecurityPolicy#None", MaximumStringLength);
            dataStream.WriteString(null, MaximumStringLength);
            dataStream.WriteString(null, MaximumStringLength);

            // Request body
            MemoryStream requestBodyStream = new MemoryStream();
            // The body holds client protocol version 0, request type 0 to issue a new token,
            // security mode 1 for None, no client nonce, and the longest lifetime a uint can hold.
            requestBodyStream.WriteUInt32(0);
            requestBodyStream.WriteUInt32(0);
            requestBodyStream.WriteUInt32(1);
            requestBodyStream.WriteByteString(null, MaximumByteStringLength);
            requestBodyStream.WriteUInt32(UInt32.MaxValue);

            return SendSecureChannelRequestAsync(
                "OPN", dataStream, 446, 0, requestBodyStream);
        }

        private Task SendCloseSecureChannelRequestAsync()
        {
            MemoryStream requestBodyStream = new MemoryStream();

            return SendSecureChannelRequestAsync("CLO", 452, 0, requestBodyStream);
        }

        /// <summary>
        /// Every message except OPN carries the symmetric header with the current token ID.
        /// </summary>
        private Task SendSecureChannelRequestAsync(
            string messageType, ushort typeId, uint requestHandle, Stream requestBodyStream)
        {
            // Security header
            MemoryStream dataStream = new MemoryStream();
            WriteSymmetricAlgorithmSecurityHeader(dataStream, _securityTokenId);
            return SendSecureChannelRequestAsync(
                messageType, dataStream, typeId, requestHandle, requestBodyStream);
        }

        /// <summary>
        /// This appends the sequence header, type ID, request header and body after any security
        /// header already written to dataStream.
        /// </summary>
        private Task SendSecureChannelRequestAsync(string messageType, MemoryStream dataStream,
            ushort typeId, uint requestHandle, Stream requestBodyStream)
        {
            // Sequence
            _clientSequenceNumber++;
            // Each response must echo the latest request ID, so only one request may be
            // outstanding at a time.
            _requestId++;
            WriteSequenceHeader(dataStream, _clientSequenceNumber, _requestId);

            // TypeId
            NodeId.WriteBinary(dataStream, new NodeId(typeId, 0));

            // RequestHeader
            WriteRequestHeader(dataStream, _authenticationToken, requestHandle);

            // Request body
            requestBodyStream.Seek(0, SeekOrigin.Begin);
            requestBodyStream.CopyTo(dataStream);

            // Send the message
            return SendSecureConversationAsync(messageType, dataStream);
        }

        /// <summary>
        /// GetBuffer indexes the raw buffer, which works because every caller writes its stream
        /// from position 0. The first chunk has a 12-byte prefix: the 8-byte header plus the channel
        /// ID. Each later chunk also repeats the token ID and has a sequence header of its own, a
        /// 24-byte prefix. For example, a 100000-byte body goes out as a 'C' chunk of 65524 bytes
        /// (size 65536) and an 'F' chunk of 34476 bytes (size 34500).
        /// </summary>
        private async Task SendSecureConversationAsync(string messageType, MemoryStream dataStream)
        {
            dataStream.Seek(0, SeekOrigin.Begin);
            long dataLength = dataStream.Length;
            int index = 0;
            uint prefixSize = 12;

            // The do-while sends at least one chunk, even for an empty body.
            do
            {
                // Determine chunk length
                int chunkDataSize = (int)Math.Min(dataLength, SendBufferSize - prefixSize);

                // Data steam of the chunk
                MemoryStream chunkDataStream =
                    new MemoryStream(dataStream.GetBuffer(), index, chunkDataSize, false);

                // Move onward in input stream
                index += chunkDataSize;
                dataLength -= chunkDataSize;

                char isFinal = (dataLength == 0) ? 'F' : 'C';
                uint messageSize = (uint)(prefixSize + chunkDataSize);

                await SendHeaderAsync(messageType, isFinal, messageSize);

                // Secure channel id
                _stream.WriteUInt32(_secureChannelId);
                if (prefixSize > 12)
                {
                    // Security token and sequence of a later chunk
                    WriteSymmetricAlgorithmSecurityHeader(_stream, _securityTokenId);
                    WriteSequenceHeader(_stream, ++_clientSequenceNumber, _requestId);
                }

                await chunkDataStream.CopyToAsync(_stream);
                prefixSize = 24;
            }
            while (dataLength > 0);
        }

        /// <summary>
        /// Only numeric type IDs are accepted, and the ID must equal the type the caller is waiting
        /// for.
        /// </summary>
        private void ReceiveMessageTypeId(Stream dataStream, uint expectedMessageType)
        {
            NodeId nodeId = ReadExpandedNodeId(dataStream);
            if (nodeId.NodeIdType != NodeIdType.Numeric)
            {
                throw new ApplicationException("Numeric node ID type expected.");
            }

            if ((uint)nodeId.Identifier != expectedMessageType)
            {
                throw new ApplicationException("Different message type expected.");
            }
        }

        /// <summary>
        /// After the header, the channel ID and token ID must match those from the open response,
        /// followed by the sequence header.
        /// </summary>
        private void ReceiveSecureChannelResponse(Stream dataStream)
        {
            // Secure channel id
            if (dataStream.ReadUInt32() != _secureChannelId)
            {
                throw new ApplicationException("Secure channel ID mismatch.");
            }

            // Security token
            if (ReadSymmetricAlgorithmSecurityHeader(dataStream) != _securityTokenId)
            {
                throw new ApplicationException("Security token ID mismatch.");
            }

            // Sequence
            this.ReceiveSequenceHeader(dataStream);
        }

        private static (uint, uint) ReadSequenceHeader(Stream stream)
        {
            var sequenceNumber = stream.ReadUInt32();
            var requestId = stream.ReadUInt32();
            return (sequenceNumber, requestId);
        }

        private void ReceiveSequenceHeader(Stream dataStream)
        {
            // Sequence
            var (sequenceNumber, requestId) = ReadSequenceHeader(dataStream);

            // Check sequence number
            if (!_serverSequenceNumber.HasValue)
            {
                // The first response fixes the reference sequence number.
                _serverSequenceNumber = sequenceNumber;
            }
            else if ((_serverSequenceNumber > 0xFFFFFBFFul &&
                sequenceNumber >= 1024) || (_serverSequenceNumber <= 0xFFFFFBFFul &&
                sequenceNumber < _serverSequenceNumber))
            {
                // 0xFFFFFBFF is uint.MaxValue minus 1024. Above that value, only a wrapped number
                // below 1024 is accepted. Otherwise the number must not fall below the recorded
                // one.
                throw new ApplicationException("Sequence violation.");
            }

            // Check request ID
            if (requestId != _requestId)
            {
                throw new ApplicationException("Request ID mismatch.");
            }
        }

        private static void WriteSequenceHeader(
            Stream stream, uint sequenceNumber, uint requestId)
        {
            stream.WriteUInt32(sequenceNumber);
            stream.WriteUInt32(requestId);
        }

        /// <summary>
        /// The policy URI, sender certificate and receiver thumbprint all share the length-prefixed
        /// layout, so all three are skipped as byte strings.
        /// </summary>
        private static void ReadAsymmetricAlgorithmSecurityHeader(Stream stream)
        {
            stream.ReadByteString(MaximumByteStringLength);
            stream.ReadByteString(MaximumByteStringLength);
            stream.ReadByteString(MaximumByteStringLength);
        }

        /// <summary>
        /// The low six bits of the first byte select the node ID encoding. The top two bits flag a
        /// namespace URI and a server index.
        /// </summary>
        private static NodeId ReadExpandedNodeId(Stream stream)
        {
            // Node ID type
            byte specifiedFields = stream.ReadFullByte();
            NodeId nodeId = NodeId.ReadBinary(stream, (byte)(specifiedFields & 0x3F));

            // Namespace URI and server index may not occur
            if ((specifiedFields & 0xC0) != 0)
            {
                throw new ApplicationException(
                    "Expanded node ID with namespace URI or server index not supported.");
            }

            return nodeId;
        }

        /// <summary>
        /// The token layout is channel ID, token ID, a 64-bit creation time, then revised lifetime.
        /// Only the token ID is kept.
        /// </summary>
        private static uint ReadSecurityToken(Stream stream)
        {
            stream.ReadUInt32();
            uint securityTokenId = stream.ReadUInt32();
            stream.ReadInt64();
            stream.ReadUInt32();
            return securityTokenId;
        }

        private static uint ReadSymmetricAlgorithmSecurityHeader(Stream stream)
        {
            return stream.ReadUInt32();
        }

        private static void WriteSymmetricAlgorithmSecurityHeader(Stream stream, uint tokenId)
        {
            stream.WriteUInt32(tokenId);
        }

        /// <summary>
        /// With assembleChunks set, this reads until the final chunk; otherwise it reads exactly
        /// one message. ERR, and MSG with abort flag 'A', carry a status code and a reason and are
        /// turned into exceptions.
        /// </summary>
        private async Task<Stream> ReceiveMessageAndCheckAsync(string expectedMessageType,
            bool assembleChunks)
        {
            Stream assembledDataStream = new MemoryStream();

            char isFinal;
            do
            {
                // Socket timeouts don't apply to ReadAsync, so ReceiveTimeout bounds the wait here;
                // 0 and Timeout.Infinite mean no limit.
                (var messageType, isFinal, var dataStream) = await this.ReceiveMessageAsync()
                    .WaitAsync(TimeSpan.FromMilliseconds(
                        this.ReceiveTimeout == 0 ? Timeout.Infinite : this.ReceiveTimeout));

                // Error indicators
                if (messageType == "ERR" ||
                    (messageType == "MSG" && isFinal == 'A'))
                {
                    uint statusCode = dataStream.ReadUInt32();
                    string reason = dataStream.ReadString(4096);
                    throw new ApplicationException(
                        $"Error code {statusCode:X8}, reason: {reason}");
                }

                // Expected message type
                if (messageType != expectedMessageType)
                {
                    throw new ApplicationException(
                        $"Message type '{expectedMessageType}' expected.");
                }

                // Check final indicator
                if (messageType == "MSG" && isFinal != 'C' && isFinal != 'F')
                {
                    throw new ApplicationException("Invalid final indicator.");
                }

                // Check message size
                if (assembledDataStream.Length + dataStream.Length > MaxMessageSize)
                {
                    // The limit applies to the assembled total. Two full chunks of 65528 data
                    // bytes give 131056 and pass; the 131040 bytes assembled from them plus a
                    // third exceed 131072.
                    throw new ApplicationException("Message size maximum exceeded.");
                }

                // Every chunk after the first starts with its own channel ID, token ID and
                // sequence header (16 bytes), which are skipped.
                if (assembledDataStream.Length > 0)
                {
                    dataStream.Seek(16, SeekOrigin.Current);
                }

                // Copy into assembled data stream
                dataStream.CopyTo(assembledDataStream);
            }
            while (assembleChunks && isFinal != 'F');

            // Move the stream back to position 0, for consumption from this method
            assembledDataStream.Seek(0, SeekOrigin.Begin);

            return assembledDataStream;
        }

        /// <summary>
        /// messageSize has already been checked to lie between 8 and ReceiveBufferSize, so the int
        /// cast holds and dataSize is never negative.
        /// </summary>
        private async Task<(string, char, Stream)> ReceiveMessageAsync()
        {
            // Header
            var (messageType, isFinal, messageSize) = await this.ReceiveHeaderAsync();

            // Data
            int dataSize = (int)messageSize - 8;
            byte[] data = new byte[dataSize];
            int offset = 0;
            while (dataSize != 0)
            {
                // ReadAsync may return fewer bytes than asked for, and 0 means the peer closed the
                // connection.
                int readPartialSize = await _stream.ReadAsync(data, offset, dataSize);
                if (readPartialSize == 0)
                {
                    throw new IOException("Unexpected end of stream.");
                }
                offset += readPartialSize;
                dataSize -= readPartialSize;
            }
            Stream dataStream = new MemoryStream(data, false);

            return (messageType, isFinal, dataStream);
        }

        private async Task<(string, char, uint)> ReceiveHeaderAsync()
        {
            // Get header
            byte[] data = await _stream.ReadFullAsync(8);
            string messageType = new string(Encoding.ASCII.GetChars(data, 0, 3));
            char isFinal = Convert.ToChar(data[3]);
            uint messageSize = BitConverter.ToUInt32(data, 4);

            // Check message size
            if (messageSize < 8)
            {
                // A size below 8 cannot hold even the header itself.
                throw new ApplicationException("Message size invalid.");
            }
            if (messageSize > ReceiveBufferSize)
            {
                throw new ApplicationException("Receive buffer size exceeded.");
            }

            return (messageType, isFinal, messageSize);
        }

        #endregion
    }
}
