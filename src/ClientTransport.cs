/*
 * Opens and closes the TCP connection under the protocol layers. Only opc.tcp URIs are accepted.
 * The client's timeouts go to the socket, and the network stream is kept in _stream for all
 * protocol reads and writes.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace BriviNex.PicoOpc.UA
{
    partial class Client
    {
        #region Level 1 - Transport (TCP/IP, TCP-based)

        private TcpClient CreateClient()
        {
            // Timeout.Infinite (-1) is mapped to 0, which TcpClient treats as no timeout.
            return new TcpClient {
                ReceiveTimeout = this.ReceiveTimeout == Timeout.Infinite ? 0 : this.ReceiveTimeout,
                SendTimeout = this.SendTimeout == Timeout.Infinite ? 0 : this.SendTimeout,
            };
        }

        private async Task OpenTransportAsync(Uri uri)
        {
            // Scheme
            if (uri.Scheme.ToLowerInvariant() != "opc.tcp")
            {
                throw new ApplicationException("Scheme unsupported.");
            }

            // Open a TCP client
            _tcpClient = this.CreateClient();
            // The host and port come straight from the URI, which Connect has already checked for
            // a valid port.
            await _tcpClient.ConnectAsync(uri.Host, uri.Port);
            _stream = _tcpClient.GetStream();
        }

        private Task CloseTransportAsync()
        {
            // The stream is cleared before the client is closed, so later reads or writes fail
            // instead of using a closed socket.
            _stream = null;
            _tcpClient.Close();
            _tcpClient = null;
            return Task.CompletedTask;
        }

        #endregion
    }
}
