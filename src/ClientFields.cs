/*
 * Per-connection state shared by every protocol layer: sequence counters, request IDs and handles,
 * channel and token IDs, the session authentication token, and the socket with its stream.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace BriviNex.PicoOpc.UA
{
    partial class Client
    {
        #region Private members

        private uint _clientSequenceNumber;

        private uint _requestId;

        /// <summary>
        /// Null until the first server sequence header is seen.
        /// </summary>
        private uint? _serverSequenceNumber;

        private readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();

        private uint _requestHandle;

        private uint _secureChannelId;

        private uint _securityTokenId;

        private TcpClient _tcpClient;

        private NodeId _authenticationToken;

        private Stream _stream;

        #endregion
    }
}
