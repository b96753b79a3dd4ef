using System;
using System.IO;
using BriviNex.PicoOpc.UA.Internal;

namespace BriviNex.PicoOpc.UA
{
////////////////////////////////////////////////////////////////////////////////
/// <summary>
/// Represents a UA DataValue.
/// </summary>
////////////////////////////////////////////////////////////////////////////////

public struct DataValue
{
    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Constructor.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public DataValue(
        Variant variant = default(Variant),
        uint statusCode = 0u,
        Int64 sourceTimestamp = 0L,
        Int64 serverTimestamp = 0L)
    {
        // Every argument is optional, so new DataValue() holds a null variant, status 0 and both
        // timestamps 0. WriteBinary then emits a mask byte of 0 and nothing after it.
        this.ServerTimestamp = serverTimestamp;
        this.SourceTimestamp = sourceTimestamp;
        this.StatusCode = statusCode;
        this.Variant = variant;
    }

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Reads a value from a stream in UA Binary encoding.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    internal static DataValue ReadBinary(Stream stream)
    {
        // Each mask bit says whether its field follows. The fields come in the order value, status
        // code, source timestamp, source picoseconds, server timestamp, server picoseconds, which
        // is not bit order (0x10 before 0x08), so the reads below must keep this order. Absent
        // fields keep the defaults set just below.
        byte mask = stream.ReadFullByte();
        Variant variant = Variant.Null;
        UInt32 statusCode = 0u;
        Int64 sourceTimestamp = 0L;
        Int64 serverTimestamp = 0L;

        if ((mask & 0x1) != 0) // has_value
            variant = Variant.ReadBinary(stream);
        if ((mask & 0x2) != 0) // has_status_code
            statusCode = stream.ReadUInt32();
        if ((mask & 0x4) != 0) // has_source_timestamp
            sourceTimestamp = stream.ReadInt64();
        // The picosecond fields are read only to move the stream past them. Their values are not
        // kept, so they are lost on a read-then-write round trip.
        if ((mask & 0x10) != 0) // has_source_picoseconds
            stream.ReadUInt16();
        if ((mask & 0x8) != 0) // has_server_timestamp
            serverTimestamp = stream.ReadInt64();
        if ((mask & 0x20) != 0) // has_server_picoseconds
            stream.ReadUInt16();

        return new DataValue(variant, statusCode, sourceTimestamp, serverTimestamp);
    }

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Writes the specified value to a stream in UA Binary encoding.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    internal static void WriteBinary(Stream stream, DataValue dataValue)
    {
        // Zero counts as absent here: a status code or timestamp of 0 is not written, and reading
        // it back yields the same 0. The picosecond bits are never set.
        byte mask = 0;

        if (!dataValue.Variant.IsNull)
            mask |= 0x1; // value
        if (dataValue.StatusCode != 0)
            mask |= 0x2; // statusCode
        if (dataValue.SourceTimestamp != 0L)
            mask |= 0x4; // sourceTimestamp
        if (dataValue.ServerTimestamp != 0L)
            mask |= 0x8; // serverTimestamp

        // Fields follow the mask in the same bit order that ReadBinary expects.
        stream.WriteByte(mask);
        if ((mask & 0x1) != 0)
            Variant.WriteBinary(stream, dataValue.Variant);
        if ((mask & 0x2) != 0)
            stream.WriteUInt32(dataValue.StatusCode);
        if ((mask & 0x4) != 0)
            stream.WriteInt64(dataValue.SourceTimestamp);
        if ((mask & 0x8) != 0)
            stream.WriteInt64(dataValue.ServerTimestamp);
    }

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// The server time stamp.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public Int64 ServerTimestamp
    {
        get;
    } // ServerTimestamp

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// The source time stamp.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public Int64 SourceTimestamp
    {
        get;
    } // SourceTimestamp

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// The status code.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public UInt32 StatusCode
    {
        get;
    } // StatusCode

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// The value.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public Variant Variant
    {
        get;
    } // Variant

} // struct DataValue

} // namespace BriviNex.PicoOpc.UA
