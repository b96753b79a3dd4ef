/*
 * Public entry point of the OPC UA client. Configuration properties feed session creation, and
 * Connect and Disconnect open or close a session through the layered protocol code. The blocking
 * methods run their async counterparts on the thread pool and wait for them, so failures arrive
 * wrapped in AggregateException. IsConnected blocks a second connect and guards later calls.
 * ConnectAsync sets it only after the session is open, and DisconnectAsync clears it before
 * closing.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace BriviNex.PicoOpc.UA
{
    public sealed partial class Client
    {
        #region Construction

        /// <summary>Creates an instance of this object. </summary>
        public Client()
        {
            // The license state is set up lazily, so a LicenseKey assigned after construction is
            // still read at the first license check.
            this.InitializeLicensing();
        }
        #endregion

        public string ApplicationName { get; set; } = "PicoOPC Application";

        /// <summary>
        /// The host name is escaped so that it forms a valid URN segment.
        /// </summary>
        public Uri ApplicationUri { get; set; } =
            new Uri("urn:" + Uri.EscapeDataString(Dns.GetHostName()) + ":PicoOpcApplication");

        public Uri ProductUri { get; set; } = new Uri("urn:literal:string:PicoOpcProduct");

        /// <summary>
        /// The value is in milliseconds and is sent as a double as the requested session timeout in
        /// CreateSession.
        /// </summary>
        public int SessionTimeout { get; set; } = DefaultSessionTimeout;

        /// <summary>
        /// The value is in milliseconds. It sets the socket timeout and bounds each message wait,
        /// and 0 or Timeout.Infinite means no limit.
        /// </summary>
        public int ReceiveTimeout { get; set; } = DefaultReceiveTimeout;

        public int SendTimeout { get; set; } = DefaultSendTimeout;

        public string LocaleId { get; set; }

        /// <summary>
        /// Gets a value indicating whether the client is currently connected
        /// to a UA endpoint.
        /// </summary>
        /// <value>A boolean value.</value>
        public bool IsConnected { get; private set; }

        public void Connect(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }
            // A URI with no explicit port and a scheme unknown to Uri, such as opc.tcp, has Port
            // -1 and is rejected here.
            if (uri.Port < 0 || uri.Port > UInt16.MaxValue)
            {
                throw new ArgumentException("uri.Port");
            }
            Task.Run(() => this.ConnectAsync(uri)).Wait();
        }

        public async Task ConnectAsync(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }
            if (uri.Port < 0 || uri.Port > UInt16.MaxValue)
            {
                throw new ArgumentException("uri.Port");
            }
            if (this.IsConnected)
            {
                throw new InvalidOperationException("Already connected.");
            }
            CheckLicense();

            // If any step of the session setup throws, IsConnected stays false.
            await this.OpenSessionAsync(uri);
            this.IsConnected = true;
        }

        public void Disconnect()
        {
            Task.Run(() => this.DisconnectAsync()).Wait();
        }

        public async Task DisconnectAsync()
        {
            CheckConnected();
            CheckLicense();

            this.IsConnected = false;
            // The session close ignores ApplicationException and IOException from the server
            // exchange, and the socket is still closed afterwards.
            await this.CloseSessionAsync();
        }

        private void CheckConnected()
        {
            if (!this.IsConnected)
            {
                throw new InvalidOperationException("Not connected.");
            }
        }
    }
}
