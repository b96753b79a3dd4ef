using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BriviNex.PicoOpc.UA.Tests
{
    /// <summary>
    /// Starts stubs/opcua-server on a free loopback port for the tests of one class, and stops it
    /// at the end.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        private readonly Process _server;

        public Uri Uri { get; }

        public ServerFixture()
        {
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "opcua-server")))
                root = Path.GetDirectoryName(root);
            int port = FreePort();
            _server = Process.Start(new ProcessStartInfo("node")
            {
                ArgumentList = { Path.Combine(root, "stubs", "opcua-server", "server.js"), port.ToString() },
                RedirectStandardOutput = true,
            });
            string line;
            while ((line = _server.StandardOutput.ReadLine()) != null && !line.Contains("listening"))
            {
            }
            if (line == null)
                throw new InvalidOperationException("The OPC UA server did not start.");
            // The rest of its output is drained so that the server never blocks on a full pipe.
            _server.StandardOutput.ReadToEndAsync();
            Uri = new Uri($"opc.tcp://localhost:{port}");
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs call on a thread whose synchronization context, like that of a UI thread blocked in
        /// the call, never runs the work posted to it.
        /// </summary>
        public static T OnBlockedThread<T>(Func<T> call)
        {
            Task<T> task = Task.Factory.StartNew(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BlockedContext());
                return call();
            }, TaskCreationOptions.LongRunning);
            Assert.True(task.Wait(TimeSpan.FromSeconds(30)), "The call did not return.");
            return task.Result;
        }

        private sealed class BlockedContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state)
            {
            }
        }

        public void Dispose()
        {
            _server.Kill(true);
            _server.Dispose();
        }
    }
}
