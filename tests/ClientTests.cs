/*
 * Tests the client against the stub server that ServerFixture starts once for this class. The
 * tests cover a blocking connect, read and disconnect, async reads of each node ID form, and the
 * exceptions for bad arguments and wrong connection states. Each test makes its own Client, so
 * only the server process is shared.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace BriviNex.PicoOpc.UA.Tests
{
    public class ClientTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _server;

        public ClientTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Zero is the good status; for arrays Assert.Equal compares element by element, so value
        /// may be an object array.
        /// </summary>
        private static void AssertValue(DataValue dataValue, BuiltInType builtInType, object value)
        {
            Assert.Equal(0u, dataValue.StatusCode);
            Assert.Equal(builtInType, dataValue.Variant.BuiltInType);
            Assert.Equal(value, dataValue.Variant.Value);
        }

        [Fact]
        public void ConnectReadDisconnect()
        {
            var client = new Client();
            // Posted continuations are dropped on this thread, so a sync call that waited on work
            // posted back to it would never return and fail the 30-second wait.
            DataValue[] values = ServerFixture.OnBlockedThread(() =>
            {
                client.Connect(_server.Uri);
                Assert.True(client.IsConnected);
                // Results come back one per request, in order; the Unknown node is expected to get
                // its own error status while the other reads succeed.
                DataValue[] read = client.Read(TimeSpan.Zero, new[] {
                    new ReadValueId(new NodeId("Temperature", 1)),
                    new ReadValueId(new NodeId("Name", 1)),
                    new ReadValueId(new NodeId("Counts", 1)),
                    new ReadValueId(new NodeId(2258u)),
                    new ReadValueId(new NodeId("Unknown", 1)),
                });
                client.Disconnect();
                return read;
            });
            Assert.False(client.IsConnected);

            AssertValue(values[0], BuiltInType.Double, 21.5);
            long now = DateTime.UtcNow.ToFileTimeUtc();
            // File-time ticks and TicksPerDay are both 100 ns units, so this allows a day of clock
            // difference either way.
            Assert.InRange(values[0].SourceTimestamp, now - TimeSpan.TicksPerDay, now + TimeSpan.TicksPerDay);
            Assert.InRange(values[0].ServerTimestamp, now - TimeSpan.TicksPerDay, now + TimeSpan.TicksPerDay);
            AssertValue(values[1], BuiltInType.String, "robot");
            Assert.True(values[2].Variant.IsArray);
            AssertValue(values[2], BuiltInType.Int32, new object[] { 1, 2, 3 });
            Assert.Equal(BuiltInType.DateTime, values[3].Variant.BuiltInType);
            Assert.Equal(0x80340000u, values[4].StatusCode);
        }

        [Fact]
        public async Task ReadsEveryNodeIdForm()
        {
            var client = new Client();
            await client.ConnectAsync(_server.Uri);
            DataValue[] values = await client.ReadAsync(TimeSpan.Zero, new[] {
                new ReadValueId(new NodeId(1000u, 1)),
                new ReadValueId(new NodeId(70000u, 1)),
                new ReadValueId(new NodeId(new Guid("72962B91-FA75-4AE6-8D28-B404DC7DAF63"), 1)),
                new ReadValueId(new NodeId(System.Text.Encoding.ASCII.GetBytes("opaque"), 1)),
            });
            await client.DisconnectAsync();

            AssertValue(values[0], BuiltInType.Int32, 1000);
            AssertValue(values[1], BuiltInType.Int32, 70000);
            // These are the stub server's values for the Guid and opaque nodes, showing that each
            // identifier form reached its node.
            AssertValue(values[2], BuiltInType.Int32, 16);
            AssertValue(values[3], BuiltInType.Int32, 6);
        }

        [Fact]
        public async Task RejectsBadArgumentsAndStates()
        {
            var client = new Client();
            Assert.Throws<ArgumentNullException>(() => client.Connect(null));
            // Uri reports port -1 for an unregistered scheme with no port, so the client has no
            // port to use.
            Assert.Throws<ArgumentException>(() => client.Connect(new Uri("opc.tcp://localhost")));
            await Assert.ThrowsAsync<ApplicationException>(
                () => client.ConnectAsync(new Uri($"http://localhost:{_server.Uri.Port}")));
            // FreePort releases the port it found, so nothing listens there and the socket connect
            // itself fails.
            await Assert.ThrowsAsync<SocketException>(
                () => client.ConnectAsync(new Uri($"opc.tcp://localhost:{ServerFixture.FreePort()}")));
            Assert.False(client.IsConnected);

            // This listener accepts the TCP connection but never answers, so the connect can only
            // end through the one-second ReceiveTimeout.
            var silentServer = new TcpListener(IPAddress.Loopback, 0);
            silentServer.Start();
            client.ReceiveTimeout = 1000;
            await Assert.ThrowsAsync<TimeoutException>(() => client.ConnectAsync(
                new Uri($"opc.tcp://localhost:{((IPEndPoint)silentServer.LocalEndpoint).Port}")));
            silentServer.Stop();
            Assert.False(client.IsConnected);

            // These throw even with empty arrays, so the state check comes before any argument is
            // used.
            await Assert.ThrowsAsync<InvalidOperationException>(
                () => client.ReadAsync(TimeSpan.Zero, new ReadValueId[0]));
            await Assert.ThrowsAsync<InvalidOperationException>(
                () => client.WriteAsync(new WriteValue[0]));
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.DisconnectAsync());

            await client.ConnectAsync(_server.Uri);
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConnectAsync(_server.Uri));
            await client.DisconnectAsync();

            Assert.Throws<ArgumentException>(() => new Variant(BuiltInType.Double, "21.5"));
        }
    }
}
