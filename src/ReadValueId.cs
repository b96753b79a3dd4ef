using System.IO;
using BriviNex.PicoOpc.UA.Internal;

namespace BriviNex.PicoOpc.UA
{

////////////////////////////////////////////////////////////////////////////////
/// <summary>
/// Represents the ReadValueId structure.
/// </summary>
////////////////////////////////////////////////////////////////////////////////

public struct ReadValueId
{
    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Constructor.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public ReadValueId(
        NodeId nodeId,
        AttributeId attributeId = AttributeId.Value,
        string indexRange = null // datatype: NumericRange
        )
    {
        // A null indexRange means no range. It is handed unchanged to the string writer.
        this.AttributeId = attributeId;
        this.IndexRange = indexRange;
        this.NodeId = nodeId;
    } // ReadValueId

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Writes the specified value to a stream in UA Binary encoding.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    internal static void WriteBinary(Stream stream, ReadValueId readValueId)
    {
        // The field order is fixed by the wire layout: node ID, attribute ID, index range, then
        // the data encoding as a namespace index and a name.
        NodeId.WriteBinary(stream, readValueId.NodeId);
        // The attribute ID goes out as a 32-bit integer.
        stream.WriteInt32((int)readValueId.AttributeId);
        stream.WriteString(readValueId.IndexRange, Client.MaximumStringLength);
        stream.WriteUInt16(0);
            // dataEncoding namespace index - default encoding.
        stream.WriteString(null, Client.MaximumStringLength);
            // dataEncoding name - null indicates the default encoding.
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

} // struct ReadValueId

} // namespace BriviNex.PicoOpc.UA
