/*
 * Holds an immutable node identifier made of a namespace index, a boxed identifier and a
 * NodeIdType tag, and converts it to and from UA Binary. The four public constructors each pair
 * one tag with one identifier type (UInt32, string, Guid or byte[]) and pass them to a private
 * constructor that stores them, so the casts in WriteBinary can rely on the tag matching the boxed
 * type. ReadBinary picks a constructor from the encoding mask. WriteBinary picks the mask from the
 * tag and, for numbers, from how small the values are. The two length limits are shared by the
 * constructors and the stream reads and writes.
 */
using System;
using System.IO;
using BriviNex.PicoOpc.UA.Internal;

namespace BriviNex.PicoOpc.UA
{
////////////////////////////////////////////////////////////////////////////////
/// <summary>
/// Represents a UA NodeId.
/// </summary>
////////////////////////////////////////////////////////////////////////////////

public struct NodeId
{
    /// <summary>
    /// Upper bounds used both by the constructors and by the ReadByteString, ReadString,
    /// WriteByteString and WriteString calls below, so the limit a value is checked against matches
    /// the limit it is streamed with.
    /// </summary>
    public const int MaximumOpaqueIdentifierLength = 4096;
    public const int MaximumStringIdentifierLength = 4096;

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Constructor. Creates an opaque node ID.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public NodeId(byte[] opaqueIdentifier, UInt16 namespaceIndex = 0) :
        this(NodeIdType.Opaque, opaqueIdentifier, namespaceIndex)
    {
        // The constructor initializer runs before this body, so a null array is rejected by the
        // private constructor with ArgumentNullException before Length is touched. The array
        // reference is stored as given, so later changes by the caller show through Identifier.
        if (opaqueIdentifier.Length > MaximumOpaqueIdentifierLength)
            throw new ArgumentException("Opaque identifier length maximum exceeded.", nameof(opaqueIdentifier));
    }

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Constructor. Creates a Guid node ID.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public NodeId(Guid guidIdentifier, UInt16 namespaceIndex = 0) :
        this(NodeIdType.Guid, guidIdentifier, namespaceIndex)
    {
    }

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Constructor. Creates a string node ID.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public NodeId(string stringIdentifier, UInt16 namespaceIndex = 0) :
        this(NodeIdType.String, stringIdentifier, namespaceIndex)
    {
        // As in the opaque case, a null string is caught first by the private constructor. Length
        // here counts the chars of the .NET string.
        if (stringIdentifier.Length > MaximumStringIdentifierLength)
            throw new ArgumentException("String identifier length maximum exceeded.", nameof(stringIdentifier));
    }

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Constructor. Creates a numeric node ID.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public NodeId(UInt32 numericIdentifier, UInt16 namespaceIndex = 0) :
        this(NodeIdType.Numeric, numericIdentifier, namespaceIndex)
    {
    }

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Constructor. Creates a node ID of the specified type.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    private NodeId(NodeIdType nodeIdType, object identifier, UInt16 namespaceIndex)
    {
        // Only the string and byte[] constructors can pass null here, since the Guid and UInt32
        // ones pass boxed values. A struct made with default(NodeId) skips this check and keeps a
        // null field, which the Identifier getter handles.
        this._identifier = identifier ?? throw new ArgumentNullException(nameof(identifier));
        this._namespaceIndex = namespaceIndex;
        this._nodeIdType = nodeIdType;
    }

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Reads a node ID from a stream in UA Binary encoding.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    internal static NodeId ReadBinary(Stream stream)
    {
        // The first byte selects the layout of the rest. The overload below does the work, so
        // callers that have already consumed this byte can call it directly.
        byte encodingMask = stream.ReadFullByte();
        return ReadBinary(stream, encodingMask);
    } // ReadBinary

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Reads a node ID from a stream in UA Binary encoding, with specified encoding mask.
    /// </summary>
    /// <remarks>
    /// This variant is used when the encoding mask has already been read from the stream.
    /// </remarks>
    ////////////////////////////////////////////////////////////////////////////////

    internal static NodeId ReadBinary(Stream stream, byte encodingMask)
    {
        // Matches the whole byte, not single bits, so a mask with any extra bit set falls to the
        // default case and throws.
        switch (encodingMask)
        {
            case NodeIdEncodingMask.TwoByteNumericIdentifier:
            {
                // Two-byte form: namespace 0 is implied, and the one-byte identifier widens to
                // UInt32, so this reaches the numeric constructor. For example, a following byte
                // of 0x55 gives numeric id 85 in namespace 0.
                byte identifier = stream.ReadFullByte();
                return new NodeId(identifier);
            } // TwoByteNumericIdentifier
            case NodeIdEncodingMask.FourByteNumericIdentifier:
            {
                // Four-byte form: a one-byte namespace, then a two-byte identifier, both widened.
                // Namespace 2 with id 1000 reads back exactly as the middle branch of WriteBinary
                // wrote it.
                byte namespaceIndex = stream.ReadFullByte();
                UInt16 identifier = stream.ReadUInt16();
                return new NodeId(identifier, namespaceIndex);
            } // FourByteNumericIdentifier
            case NodeIdEncodingMask.NumericIdentifier:
            {
                UInt16 namespaceIndex = stream.ReadUInt16();
                UInt32 identifier = stream.ReadUInt32();
                return new NodeId(identifier, namespaceIndex);
            } // NumericIdentifier
            case NodeIdEncodingMask.StringIdentifier:
            {
                UInt16 namespaceIndex = stream.ReadUInt16();
                string identifier = stream.ReadString(MaximumStringIdentifierLength);
                return new NodeId(identifier, namespaceIndex);
            } // StringIdentifier
            case NodeIdEncodingMask.GuidIdentifier:
            {
                UInt16 namespaceIndex = stream.ReadUInt16();
                Guid identifier = stream.ReadGuid();
                return new NodeId(identifier, namespaceIndex);
            } // GuidIdentifier
            case NodeIdEncodingMask.OpaqueIdentifier:
            {
                UInt16 namespaceIndex = stream.ReadUInt16();
                byte[] identifier = stream.ReadByteString(MaximumOpaqueIdentifierLength);
                return new NodeId(identifier, namespaceIndex);
            } // OpaqueIdentifier
            default:
                // Covers unknown masks and masks carrying extra flag bits. When this throws,
                // nothing past the mask has been consumed.
                throw new ApplicationException("Node ID encoding mask invalid.");
        } // switch
    } // ReadBinary

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Writes a node ID to a stream in UA Binary encoding.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    internal static void WriteBinary(Stream stream, NodeId nodeId)
    {
        UInt16 namespaceIndex = nodeId.NamespaceIndex;

        // Each cast below holds because the public constructors only pair each tag with its own
        // identifier type.
        switch (nodeId.NodeIdType)
        {
            case NodeIdType.Numeric:
            {
                // Identifier never returns null; a struct whose field is null yields a boxed 0u,
                // which this cast accepts.
                UInt32 identifier = (UInt32)nodeId.Identifier;
                // Chooses the shortest numeric form that holds both values. Namespace 0 with id 85
                // takes two bytes, and namespace 2 with id 1000 takes four. Namespace 300 or id
                // 70000 needs the full seven bytes: mask, UInt16 namespace and UInt32 id.
                // ReadBinary widens each form back to the same values.
                if (namespaceIndex == 0u && identifier <= (Byte.MaxValue))
                {
                    stream.WriteByte(NodeIdEncodingMask.TwoByteNumericIdentifier);
                    stream.WriteByte((byte)identifier);
                }
                else
                if (namespaceIndex <= Byte.MaxValue && identifier <= UInt16.MaxValue)
                {
                    stream.WriteByte(NodeIdEncodingMask.FourByteNumericIdentifier);
                    stream.WriteByte((byte)namespaceIndex);
                    stream.WriteUInt16((UInt16)identifier);
                }
                else
                {
                    stream.WriteByte(NodeIdEncodingMask.NumericIdentifier);
                    stream.WriteUInt16(namespaceIndex);
                    stream.WriteUInt32(identifier);
                } // if
                break;
            } // Numeric
            case NodeIdType.String:
            {
                string identifier = (string)nodeId.Identifier;
                stream.WriteByte(NodeIdEncodingMask.StringIdentifier);
                stream.WriteUInt16(namespaceIndex);
                // Uses the same limit the string constructor checks against.
                stream.WriteString(identifier, MaximumStringIdentifierLength);
                break;
            } // String
            case NodeIdType.Guid:
            {
                Guid identifier = (Guid)nodeId.Identifier;
                stream.WriteByte(NodeIdEncodingMask.GuidIdentifier);
                stream.WriteUInt16(namespaceIndex);
                stream.WriteGuid(identifier);
                break;
            } // Guid
            case NodeIdType.Opaque:
            {
                byte[] identifier = (byte[])nodeId.Identifier;
                stream.WriteByte(NodeIdEncodingMask.OpaqueIdentifier);
                stream.WriteUInt16(namespaceIndex);
                // Uses the same limit the opaque constructor checks against.
                stream.WriteByteString(identifier, MaximumOpaqueIdentifierLength);
                break;
            } // Opaque
        } // switch
    } // WriteBinary

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// The identifier. Requires casting to a specific type.
    /// </summary>
    /// <seealso cref="NodeIdType" />
    ////////////////////////////////////////////////////////////////////////////////

    public object Identifier 
    {
        get
        {
            // default(NodeId) skips every constructor and leaves the field null, so returning a
            // boxed 0u gives callers a non-null value.
            return (this._identifier ?? 0u);
        }
    } // Identifier

    /// <summary>
    /// For constructor-built values, a boxed UInt32, string, Guid or byte[] whose type matches
    /// _nodeIdType.
    /// </summary>
    private readonly object _identifier;

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// The namespace index.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public UInt16 NamespaceIndex
    {
        get
        {
            return this._namespaceIndex;
        }
    } // NamespaceIndex

    private readonly UInt16 _namespaceIndex;

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// The node ID type.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public NodeIdType NodeIdType 
    {
        get
        {
            return this._nodeIdType;
        }
    } // NodeIdType

    /// <summary>
    /// Set once by the private constructor. WriteBinary reads it to decide how to cast Identifier.
    /// </summary>
    private readonly NodeIdType _nodeIdType;

} // struct NodeId

} // namespace BriviNex.PicoOpc.UA
