/*
 * Public Read and Write services. Each method validates its input, checks the connection and the
 * license, and serializes a request body. It then sends the body as a service request and decodes
 * the response array. The blocking variants wrap the async ones with Task.Run(...).Result, so
 * errors surface as AggregateException. A request and its response share the client's counters and
 * stream, and the response is read immediately after the send. Calls that overlapped on one client
 * would interleave messages and fail the request handle check.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using BriviNex.PicoOpc.UA.Internal;

namespace BriviNex.PicoOpc.UA
{
    partial class Client
    {
        #region Level 4 - Commonly used services

        public DataValue[] Read(TimeSpan maximumAge, ReadValueId[] nodeToReadArray)
        {
            if (nodeToReadArray == null)
            {
                throw new ArgumentNullException("nodeToReadArray");
            }

            return Task.Run(() => this.ReadAsync(maximumAge, nodeToReadArray)).Result;
        }

        public async Task<DataValue[]> ReadAsync(TimeSpan maximumAge,
            ReadValueId[] nodeToReadArray)
        {
            // Check parameters
            if (nodeToReadArray == null)
            {
                throw new ArgumentNullException("nodeToReadArray");
            }
            CheckConnected();
            CheckLicense();

            // Service call
            var maximumAgeMilliseconds = maximumAge.TotalMilliseconds;
            // Negative ages and ages too large for an Int32, such as TimeSpan.MaxValue, are capped
            // at Int32.MaxValue milliseconds.
            if (maximumAgeMilliseconds < 0 || maximumAgeMilliseconds > Int32.MaxValue)
            {
                maximumAgeMilliseconds = Int32.MaxValue;
            }
            await this.SendReadRequestAsync(maximumAgeMilliseconds, nodeToReadArray);
            return await this.ReceiveReadResponseAsync();
        }

        public uint[] Write(WriteValue[] writeValueArray)
        {
            // Check parameters
            if (writeValueArray == null)
            {
                throw new ArgumentNullException("writeValueArray");
            }

            return Task.Run(() => this.WriteAsync(writeValueArray)).Result;
        }

        public async Task<uint[]> WriteAsync(WriteValue[] writeValueArray)
        {
            // Check parameters
            if (writeValueArray == null)
            {
                throw new ArgumentNullException("writeValueArray");
            }
            CheckConnected();
            CheckLicense();

            // Service call
            await this.SendWriteRequestAsync(writeValueArray);
            return await this.ReceiveWriteResponseAsync();
        }

        private async Task<DataValue[]> ReceiveReadResponseAsync()
        {
            // 634 is the binary encoding ID of ReadResponse. The service layer has already checked
            // the channel, sequence and response header.
            Stream dataStream = await this.ReceiveServiceResponseAsync(634);
            // The server returns one DataValue for each requested node, in request order.
            return dataStream.ReadArray(DataValue.ReadBinary);
        }

        private async Task<uint[]> ReceiveWriteResponseAsync()
        {
            Stream dataStream = await this.ReceiveServiceResponseAsync(676);
            // 676 is the WriteResponse encoding ID. The result is one status code for each write
            // value.
            return dataStream.ReadArray(stream => stream.ReadUInt32());
        }

        private Task SendReadRequestAsync(double maximumAgeMilliseconds,
            ReadValueId[] nodeToReadArray)
        {
            MemoryStream requestBodyStream = new MemoryStream();

            // ReadRequest
            requestBodyStream.WriteDouble(maximumAgeMilliseconds);
            // TimestampsToReturn 2 asks for both source and server timestamps.
            requestBodyStream.WriteUInt32(2);
            requestBodyStream.WriteArray(nodeToReadArray, ReadValueId.WriteBinary);

            // 631 is the ReadRequest encoding ID.
            return SendServiceRequestAsync(631, requestBodyStream);
        }

        private Task SendWriteRequestAsync(WriteValue[] writeValueArray)
        {
            MemoryStream requestBodyStream = new MemoryStream();

            // WriteRequest
            requestBodyStream.WriteArray(writeValueArray, WriteValue.WriteBinary);

            // 673 is the WriteRequest encoding ID.
            return SendServiceRequestAsync(673, requestBodyStream);
        }
        #endregion
    }
}
