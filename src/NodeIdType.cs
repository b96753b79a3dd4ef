namespace BriviNex.PicoOpc.UA
{
////////////////////////////////////////////////////////////////////////////////
/// <summary>
/// The kind of identifier a node ID holds. It is never sent: the encoding mask is.
/// </summary>
////////////////////////////////////////////////////////////////////////////////

public enum NodeIdType
{
    Numeric,
    String,
    Guid,
    Opaque,
} // enum NodeIdType

} // namespace BriviNex.PicoOpc.UA
