/*
 * Encodes and decodes a length-prefixed binary format on a Stream, using BitConverter for the
 * fixed-size numbers, so their byte order follows the machine's native order. Arrays, byte strings
 * and strings share one convention: an Int32 prefix, where -1 means null, 0 means empty, and any
 * other negative value is rejected on read. The public members pair up as matching readers and
 * writers. Strings go through the byte-string path as UTF-8. Every read goes through ReadFull or
 * ReadFullAsync, which keep reading until the exact count has arrived or the stream ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace BriviNex.PicoOpc.UA.Internal
{
    /// <summary>
    /// Provides BinaryReader-like capabilities for a Stream.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    static internal class StreamExtension
    {
        /// <summary>
        /// A single UTF-8 instance is shared by ReadString and WriteString so the two directions
        /// encode and decode text the same way.
        /// </summary>
        private static readonly Encoding Utf8Encoding = Encoding.UTF8;

        /// <summary>
        /// Default cap on a byte-string length prefix; a longer prefix is rejected on read and a
        /// longer array on write.
        /// </summary>
        public const int MaximumByteStringLength = 65536;
        /// <summary>
        /// Default cap counted in decoded characters, not bytes; ReadString converts it to a byte
        /// cap before reading.
        /// </summary>
        public const int MaximumStringLength = 65536;

        /// <summary>
        /// The count comes from the Int32 prefix, and each element is then decoded by the supplied
        /// function in order. A prefix of 0 yields an empty array, while -1 yields null.
        /// </summary>
        public static TElement[] ReadArray<TElement>(this Stream stream, Func<Stream, TElement> elementReadFunction)
        {
            var length = stream.ReadInt32();
            if (length == -1)
                return null;
            if (length < 0)
                throw new ApplicationException("Array length invalid.");
            var elements = new List<TElement>();
            for (var index = 0; index < length; ++index)
                elements.Add(elementReadFunction(stream));
            return elements.ToArray();
        }
        public static bool ReadBoolean(this Stream stream)
        {
            // Any nonzero byte is true, so a value written as 2 still reads back as true.
            return stream.ReadFullByte() != 0;
        }
        /// <summary>
        /// For example, the bytes 03 00 00 00 on a little-endian host give length 3, so the next
        /// three bytes are returned; a prefix of 0 returns an empty array rather than null.
        /// </summary>
        public static byte[] ReadByteString(this Stream stream, int maximumLength = MaximumByteStringLength)
        {
            var length = stream.ReadInt32();
            if (length == -1)
                return null;
            if (length < 0)
                throw new ApplicationException("Byte string length invalid.");
            if (length > maximumLength)
                throw new ApplicationException("Byte string length maximum exceeded.");
            return stream.ReadFull(length);
        }
        public static double ReadDouble(this Stream stream)
        {
            return BitConverter.ToDouble(stream.ReadFull(8), 0);
        }
        public static float ReadFloat(this Stream stream)
        {
            return BitConverter.ToSingle(stream.ReadFull(4), 0);
        }
        /// <summary>
        /// Stream.Read may return fewer bytes than requested, so this loops until the buffer is
        /// filled. A return of 0 means the stream ended early, and that throws rather than
        /// returning a partial buffer.
        /// </summary>
        public static byte[] ReadFull(this Stream stream, int count)
        {
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                    throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }
        /// <summary>
        /// Asynchronous twin of ReadFull with the same fill-or-throw rule, for callers that must
        /// not block on the stream.
        /// </summary>
        public static async Task<byte[]> ReadFullAsync(this Stream stream, int count)
        {
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = await stream.ReadAsync(buffer, offset, count - offset);
                if (read <= 0)
                    throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }
        public static byte ReadFullByte(this Stream stream)
        {
            return stream.ReadFull(1)[0];
        }
        public static Guid ReadGuid(this Stream stream)
        {
            // Uses the Guid byte layout that WriteGuid's ToByteArray produces, so the two
            // round-trip.
            return new Guid(stream.ReadFull(16));
        }
        public static short ReadInt16(this Stream stream)
        {
            return BitConverter.ToInt16(stream.ReadFull(2), 0);
        }
        public static int ReadInt32(this Stream stream)
        {
            return BitConverter.ToInt32(stream.ReadFull(4), 0);
        }
        public static string ReadLocalizedText(this Stream stream)
        {
            // Bit 0x01 flags a leading string that is read only to advance past it and then
            // discarded. Bit 0x02 flags the text that is returned. With neither bit set, the
            // result is null.
            var encodingMask = stream.ReadFullByte();
            if ((encodingMask & 1) != 0)
                stream.ReadString(MaximumStringLength);
            string text = null;
            if ((encodingMask & 2) != 0)
                text = stream.ReadString(MaximumStringLength);
            return text;
        }
        public static sbyte ReadSByte(this Stream stream)
        {
            return (sbyte)stream.ReadFullByte();
        }
        public static long ReadInt64(this Stream stream)
        {
            return BitConverter.ToInt64(stream.ReadFull(8), 0);
        }
        public static string ReadString(this Stream stream, int maximumLength = MaximumStringLength)
        {
            // The prefix is first checked against the largest byte count that maximumLength
            // characters could need in UTF-8. The exact character count can only be checked after
            // decoding.
            var bytes = stream.ReadByteString(Utf8Encoding.GetMaxByteCount(maximumLength));
            if (bytes == null)
                return null;
            var s = Utf8Encoding.GetString(bytes);
            if (s.Length > maximumLength)
                throw new ApplicationException("String length maximum exceeded.");
            return s;
        }
        public static ushort ReadUInt16(this Stream stream)
        {
            return BitConverter.ToUInt16(stream.ReadFull(2), 0);
        }
        public static UInt32 ReadUInt32(this Stream stream)
        {
            return BitConverter.ToUInt32(stream.ReadFull(4), 0);
        }
        public static ulong ReadUInt64(this Stream stream)
        {
            return BitConverter.ToUInt64(stream.ReadFull(8), 0);
        }

        /// <summary>
        /// A null array writes -1 so ReadArray returns null. Elements follow the count with no
        /// separators, so the element writer must match the reader's layout.
        /// </summary>
        public static void WriteArray<TElement>(this Stream stream, TElement[] array, Action<Stream, TElement> elementWriteAction)
        {
            if (array == null)
            {
                stream.WriteInt32(-1);
                return;
            }
            var arrayLength = array.Length;
            stream.WriteInt32(arrayLength);
            for (var index = 0; index < arrayLength; ++index)
                elementWriteAction(stream, array[index]);
        }
        public static void WriteBoolean(this Stream stream, Boolean value)
        {
            stream.WriteByte(value ? (byte)1 : (byte)0);
        }
        /// <summary>
        /// Mirrors ReadByteString: null writes -1 with no payload, and arrays over maximumLength
        /// throw before anything is written.
        /// </summary>
        public static void WriteByteString(this Stream stream, byte[] value, int maximumLength = MaximumByteStringLength)
        {
            if (value == null)
            {
                stream.WriteInt32(-1);
                return;
            }
            var length = value.Length;
            if (length > maximumLength)
                throw new ApplicationException("Byte string too long.");
            stream.WriteInt32(length);
            stream.WriteFull(value);
        }
        public static void WriteDouble(this Stream stream, double value)
        {
            stream.WriteFull(BitConverter.GetBytes(value));
        }
        /// <summary>
        /// Writes a count of 0, which ReadArray turns into an empty array, not null.
        /// </summary>
        public static void WriteEmptyArray(this Stream stream)
        {
            stream.WriteInt32(0);
        }
        public static void WriteFloat(this Stream stream, float value)
        {
            stream.WriteFull(BitConverter.GetBytes(value));
        }
        public static void WriteFull(this Stream stream, byte[] buffer)
        {
            // Stream.Write either writes the whole buffer or throws, so unlike reading no loop is
            // needed.
            stream.Write(buffer, 0, buffer.Length);
        }
        public static void WriteGuid(this Stream stream, Guid value)
        {
            stream.WriteFull(value.ToByteArray());
        }
        public static void WriteInt16(this Stream stream, short value)
        {
            stream.WriteFull(BitConverter.GetBytes(value));
        }
        public static void WriteInt32(this Stream stream, int value)
        {
            stream.WriteFull(BitConverter.GetBytes(value));
        }
        public static void WriteInt64(this Stream stream, long value)
        {
            stream.WriteFull(BitConverter.GetBytes(value));
        }
        public static void WriteLocalizedText(this Stream stream, string value)
        {
            // An empty string is treated as absent, so "" and null both write only a mask byte of
            // 0 and read back as null. "Hi" writes 0x02, then length 2, then the two UTF-8 bytes.
            var isValuePresent = !string.IsNullOrEmpty(value);
            byte encodingMask = 0;
            if (isValuePresent) // Text
                encodingMask |= 0x02;
            stream.WriteByte(encodingMask);
            if (isValuePresent)
                stream.WriteString(value);
        }
        public static void WriteSByte(this Stream stream, sbyte value)
        {
            stream.WriteByte((byte)value);
        }
        public static void WriteString(this Stream stream, string value, int maximumLength = MaximumStringLength)
        {
            // The character limit is checked here. The byte-string call then gets int.MaxValue so
            // that multi-byte UTF-8 output is not rejected by the byte cap.
            if ((value != null) && (value.Length > maximumLength))
                throw new ApplicationException("String too long.");
            stream.WriteByteString((value == null) ? null : Utf8Encoding.GetBytes(value), int.MaxValue);
        }
        public static void WriteUInt16(this Stream stream, ushort value)
        {
            stream.WriteFull(BitConverter.GetBytes(value));
        }
        public static void WriteUInt32(this Stream stream, uint value)
        {
            // Same native-order layout that ReadUInt32 expects.
            stream.WriteFull(BitConverter.GetBytes(value));
        }
        public static void WriteUInt64(this Stream stream, ulong value)
        {
            stream.WriteFull(BitConverter.GetBytes(value));
        }
    }
}
