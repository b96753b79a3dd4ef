namespace BriviNex.PicoOpc.UA
{
////////////////////////////////////////////////////////////////////////////////
/// <summary>
/// The UA built-in types, with the numbers that go on the wire in a variant's encoding byte.
/// </summary>
////////////////////////////////////////////////////////////////////////////////

public enum BuiltInType
{
    Null = 0,
    Boolean = 1,
    SByte = 2,
    Byte = 3,
    Int16 = 4,
    UInt16 = 5,
    Int32 = 6,
    UInt32 = 7,
    Int64 = 8,
    UInt64 = 9,
    Float = 10,
    Double = 11,
    String = 12,
    DateTime = 13,
    Guid = 14,
    ByteString = 15,
    XmlElement = 16,
    NodeId = 17,
    StatusCode = 19,
    LocalizedText = 21,
    DataValue = 23,
    Variant = 24,
} // enum BuiltInType

} // namespace BriviNex.PicoOpc.UA
