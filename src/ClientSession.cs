/*
 * Opens and closes an OPC UA session on top of the secure channel. Opening first resets the
 * authentication token. It then opens the services, which means the socket, the Hello/Acknowledge
 * exchange and the secure channel. CreateSession then returns the authentication token, and
 * ActivateSession and every later request carry it in the request header. Closing sends
 * CloseSession and reads its response, then closes the secure channel and socket. An
 * ApplicationException or IOException in the close exchange does not stop the channel from
 * closing.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using BriviNex.PicoOpc.UA.Internal;

namespace BriviNex.PicoOpc.UA
{
    partial class Client
    {
        #region Level 3 - Service - Session

        private async Task OpenSessionAsync(Uri uri)
        {
            // The token must be null before the channel opens, because OpenSecureChannel and
            // CreateSession write _authenticationToken into their request headers.
            SetupSession();
            await OpenServicesAsync(uri);

            // Send a create session request
            await this.SendCreateSessionRequestAsync(uri);

            // Receive a create session response, get response data
            _authenticationToken = await ReceiveCreateSessionResponseAsync();

            // Send an activate session request
            await this.SendActivateSessionRequestAsync();

            // Receive an activate session response
            await this.ReceiveActivateSessionResponseAsync();
        }

        private async Task CloseSessionAsync()
        {
            try
            {
                await SendCloseSessionRequestAsync();
                await this.ReceiveCloseSessionResponseAsync();
            }
            // Ignore possible exceptions here if the server does not sends a response
            catch (ApplicationException)
            {
            }
            catch (IOException)
            {
            }

            // This line is reached after a successful close exchange and after either caught
            // exception.
            await CloseServicesAsync();
        }

        private void SetupSession()
        {
            _authenticationToken = default(NodeId);
        }

        private async Task<NodeId> ReceiveCreateSessionResponseAsync()
        {
            // 464 is the CreateSessionResponse encoding ID. Its body starts with the session ID,
            // which is read and discarded, followed by the authentication token. The rest of the
            // body is left unread.
            Stream dataStream = await this.ReceiveServiceResponseAsync(464);
            NodeId.ReadBinary(dataStream);
            return NodeId.ReadBinary(dataStream);
        }

        private Task SendCreateSessionRequestAsync(Uri endpointUrl)
        {
            // Session name and client nonce
            string sessionName = String.Format("PicoOpc-{0:X8}", Environment.TickCount);
            // A 32-byte client nonce is filled from the cryptographic random generator.
            byte[] nonce = new byte[32];
            _random.GetBytes(nonce);

            // CreateSession request 
            MemoryStream requestBodyStream = new MemoryStream();
            WriteClientDescription(requestBodyStream,
                this.ApplicationUri, this.ProductUri, this.ApplicationName);
            // The server URI is null. Then come the endpoint URL, session name and nonce, a null
            // client certificate, the requested timeout, and the maximum response size.
            requestBodyStream.WriteString(null, MaximumStringLength);
            requestBodyStream.WriteString(endpointUrl.OriginalString, MaximumStringLength);
            requestBodyStream.WriteString(sessionName, MaximumStringLength);
            requestBodyStream.WriteByteString(nonce, MaximumByteStringLength);
            requestBodyStream.WriteString(null, MaximumStringLength);
            requestBodyStream.WriteDouble(this.SessionTimeout);
            requestBodyStream.WriteUInt32(MaxMessageSize);

            // 461 is the CreateSessionRequest encoding ID.
            return this.SendServiceRequestAsync(461, requestBodyStream);
        }

        private Task SendCloseSessionRequestAsync()
        {
            // CloseSession request
            MemoryStream requestBodyStream = new MemoryStream();
            // true asks the server to delete the session's subscriptions.
            requestBodyStream.WriteBoolean(true);

            // 473 is the CloseSessionRequest encoding ID.
            return SendServiceRequestAsync(473, requestBodyStream);
        }

        private async Task ReceiveActivateSessionResponseAsync()
        {
            await this.ReceiveServiceResponseAsync(470);
        }

        private Task SendActivateSessionRequestAsync()
        {
            MemoryStream requestBodyStream = new MemoryStream();
            requestBodyStream.WriteString(null, MaximumStringLength);
            requestBodyStream.WriteByteString(null, MaximumByteStringLength);
            // The software certificate array is empty. The locale array holds LocaleId when it is
            // set and is empty otherwise.
            requestBodyStream.WriteEmptyArray();
            string[] localeIdArray =
                this.LocaleId != null ? new[] { this.LocaleId } : new string[0];
            requestBodyStream.WriteArray(localeIdArray, (stream, element) =>
                stream.WriteString(element, MaximumStringLength));
            WriteUserIdentityToken(requestBodyStream);
            // The user token signature has a null algorithm and null signature bytes.
            requestBodyStream.WriteString(null, MaximumStringLength);
            requestBodyStream.WriteByteString(null, MaximumByteStringLength);

            // 467 is the ActivateSessionRequest encoding ID. The response arrives as 470, and
            // CloseSession's response as 476.
            return this.SendServiceRequestAsync(467, requestBodyStream);
        }

        private async Task ReceiveCloseSessionResponseAsync()
        {
            await this.ReceiveServiceResponseAsync(476);
        }

        #endregion
    }
}
