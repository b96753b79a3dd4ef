namespace BriviNex.PicoOpc.UA
{
////////////////////////////////////////////////////////////////////////////////
/// <summary>
/// The first byte of a node ID in UA Binary encoding, which selects the layout of the rest.
/// </summary>
////////////////////////////////////////////////////////////////////////////////

internal static class NodeIdEncodingMask
{
    public const byte TwoByteNumericIdentifier = 0;
    public const byte FourByteNumericIdentifier = 1;
    public const byte NumericIdentifier = 2;
    public const byte StringIdentifier = 3;
    public const byte GuidIdentifier = 4;
    public const byte OpaqueIdentifier = 5;
} // class NodeIdEncodingMask

} // namespace BriviNex.PicoOpc.UA
