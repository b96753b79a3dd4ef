/*
 * Limits advertised in the Hello message and used to bound sends and receives, plus default
 * timeouts in milliseconds.
 */
namespace BriviNex.PicoOpc.UA
{
    partial class Client
    {
        #region Constants

        internal const uint ReceiveBufferSize = 65536;

        internal const uint SendBufferSize = 65536;

        internal const uint MaxMessageSize = 131072;

        public const int MaximumStringLength = 65536;

        public const int MaximumByteStringLength = 65536;

        /// <summary>
        /// One hour.
        /// </summary>
        private const int DefaultSessionTimeout = 3600000;

        private const int DefaultReceiveTimeout = 60000;

        private const int DefaultSendTimeout = 60000;

        #endregion
    }
}
