/*
 * Pairs a target node, attribute and optional index range with the DataValue to store there, and
 * serializes them in UA Binary for a write request. The constructor only stores its arguments, and
 * WriteBinary emits them in a fixed order that the receiver decodes field by field.
 */
using System.IO;
using BriviNex.PicoOpc.UA.Internal;

namespace BriviNex.PicoOpc.UA
{

////////////////////////////////////////////////////////////////////////////////
/// <summary>
/// Represents the WriteValue structure.
/// </summary>
////////////////////////////////////////////////////////////////////////////////

public struct WriteValue
{
    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Constructor.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public WriteValue(
        NodeId nodeId,
        DataValue dataValue,
        AttributeId attributeId = AttributeId.Value,
        string indexRange = null // datatype: NumericRange
        )
    {
        this.AttributeId = attributeId;
        this.DataValue = dataValue;
        this.IndexRange = indexRange;
        this.NodeId = nodeId;
    } // WriteValue

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Writes a WriteValue to a stream in UA Binary encoding.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    internal static void WriteBinary(Stream stream, WriteValue writeValue)
    {
        // The order is fixed: node id, attribute id, index range, then the value. Unlike
        // ReadValueId.WriteBinary, no data-encoding fields follow the index range here.
        NodeId.WriteBinary(stream, writeValue.NodeId);
        // The attribute id goes out as four bytes. ReadValueId uses WriteInt32 for the same field,
        // which yields identical bytes for non-negative values.
        stream.WriteUInt32((uint)writeValue.AttributeId);
        // IndexRange defaults to null in the constructor and is passed through unchanged, with the
        // client-wide string limit.
        stream.WriteString(writeValue.IndexRange, Client.MaximumStringLength);
        // DataValue.WriteBinary leaves out a zero status code, zero timestamps and a null variant.
        // A value with no status or timestamps is therefore sent as mask 0x01 followed only by the
        // variant.
        DataValue.WriteBinary(stream, writeValue.DataValue);
    } // WriteBinary

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// attributeId
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public AttributeId AttributeId
    {
        get;
    } // AttributeId

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// value
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public DataValue DataValue
    {
        get;
    } // DataValue

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// indexRange
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public string IndexRange
    {
        get;
    } // IndexRange

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// nodeId
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public NodeId NodeId
    {
        get;
    } // NodeId

} // struct WriteValue

} // namespace BriviNex.PicoOpc.UA
