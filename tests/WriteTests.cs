/*
 * Writes values through the client and reads them back from the stub server that ServerFixture
 * starts for the class. The tests cover per-item write statuses, a null array value and strings
 * large enough to need big messages.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace BriviNex.PicoOpc.UA.Tests
{
    public class WriteTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _server;

        public WriteTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Builds a write for a namespace 1 node; isArray lets a null value go out as an array.
        /// </summary>
        private static WriteValue Write(string name, BuiltInType builtInType, object value, bool isArray = false)
        {
            return new WriteValue(new NodeId(name, 1), new DataValue(new Variant(builtInType, value, isArray)));
        }

        [Fact]
        public async Task WriteThenReadBack()
        {
            var client = new Client();
            await client.ConnectAsync(_server.Uri);

            // Only Write runs synchronously, on a thread that drops posted work; its status codes
            // line up with the writes in order.
            uint[] statusCodes = ServerFixture.OnBlockedThread(() => client.Write(new[] {
                Write("Temperature", BuiltInType.Double, 30.25),
                Write("Name", BuiltInType.String, "arm"),
                Write("Temperature", BuiltInType.String, "hot"),
                Write("Counts", BuiltInType.Int32, null, true),
            }));
            DataValue[] values = await client.ReadAsync(TimeSpan.Zero, new[] {
                new ReadValueId(new NodeId("Temperature", 1)),
                new ReadValueId(new NodeId("Name", 1)),
                new ReadValueId(new NodeId("Counts", 1)),
            });
            await client.DisconnectAsync();

            // The third write sends a String to the Double node, so only that item fails, and
            // 30.25 from the first write is still read back.
            Assert.Equal(new[] { 0u, 0u, 0x80740000u, 0u }, statusCodes);
            Assert.Equal(30.25, values[0].Variant.Value);
            Assert.Equal("arm", values[1].Variant.Value);
            Assert.True(values[2].Variant.IsArray);
            Assert.Null(values[2].Variant.Value);
        }

        [Fact]
        public async Task WriteAndReadOverOneChunk()
        {
            var client = new Client();
            await client.ConnectAsync(_server.Uri);
            // Two 40000-character strings make both the write request and the read response carry
            // at least 80000 bytes of string data.
            string text = new string('x', 40000);

            uint[] statusCodes = await client.WriteAsync(new[] {
                Write("Name", BuiltInType.String, text),
                Write("Name", BuiltInType.String, text),
            });
            Assert.Equal(new[] { 0u, 0u }, statusCodes);

            DataValue[] values = await client.ReadAsync(TimeSpan.Zero, new[] {
                new ReadValueId(new NodeId("Name", 1)),
                new ReadValueId(new NodeId("Name", 1)),
            });
            await client.DisconnectAsync();

            Assert.Equal(text, values[0].Variant.Value);
            Assert.Equal(text, values[1].Variant.Value);
        }
    }
}
