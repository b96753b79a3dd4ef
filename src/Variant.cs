using System;
using System.Collections.Generic;
using System.IO;

using BriviNex.PicoOpc.UA.Internal;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BriviNex.PicoOpc.UA
{
    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Represents a UA Variant.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

public struct Variant
{
    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Constructor.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public Variant(BuiltInType builtInType = BuiltInType.Null, object value = null, bool isArray = false)
    {
        // Rejects a value whose runtime type does not match builtInType, so the casts in
        // WriteBuiltIn match the checked types.
        if (!VariantValueTypeValid(builtInType, value, isArray))
            throw new ArgumentException("Value type invalid.", nameof(value));
        this.BuiltInType = builtInType;
        this.IsArray = isArray;
        this.Value = value;
    }

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Verifies whether a value is valid for a variant of specified built-in type.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    private static bool ValueTypeValid(BuiltInType builtInType, object value, bool inArray)
    {
        // Types with no case here accept any value. ReadBuiltIn and WriteBuiltIn then throw for
        // the ones they do not support.
        switch (builtInType)
        {
            case BuiltInType.Boolean:
                return (value is bool);
            case BuiltInType.SByte:
                return (value is sbyte);
            case BuiltInType.Byte:
                return (value is byte);
            case BuiltInType.Int16:
                return (value is short);
            case BuiltInType.UInt16:
                return (value is ushort);
            case BuiltInType.Int32:
                return (value is int);
            case BuiltInType.UInt32:
            // StatusCode shares the uint representation and DateTime shares the long one.
            // ReadBuiltIn and WriteBuiltIn use the same pairings.
            case BuiltInType.StatusCode:
                return (value is uint);
            case BuiltInType.Int64:
            case BuiltInType.DateTime:
                return (value is long);
            case BuiltInType.UInt64:
                return (value is ulong);
            case BuiltInType.Float:
                return (value is float);
            case BuiltInType.Double:
                return (value is double);
            case BuiltInType.String:
            case BuiltInType.XmlElement:
            case BuiltInType.LocalizedText:
                // Only these reference-typed kinds accept null. Value types must be boxed values
                // of the exact type, so a boxed int given for Int64 fails.
                return ((value == null) || (value is string));
            case BuiltInType.Guid:
                return (value is System.Guid);
            case BuiltInType.ByteString:
                return ((value == null) || (value is byte[]));
            case BuiltInType.NodeId:
                return (value is NodeId);
            case BuiltInType.DataValue:
                return (value is DataValue);
            case BuiltInType.Variant:
                // A nested Variant is allowed only as an array element, and there each element
                // must be a Variant.
                return inArray && (value is Variant);
            default:
                return true;
        } // switch
    } // ValueTypeValid

    private static bool VariantValueTypeValid(BuiltInType builtInType, object value, bool isArray)
    {
        if (isArray)
        {
            // A null array value is accepted. A value-type array such as int[] fails the object[]
            // test and is rejected.
            if (value == null)
                return true;
            object[] array = value as object[];
            if (array == null)  // type test
                return false;
            return array.All(element => ValueTypeValid(builtInType, element, true));
        }
        else
            return ValueTypeValid(builtInType, value, false);
    }

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// The Built-in type of the contained Value.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public BuiltInType BuiltInType
    {
        get;
    } // BuiltInType

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Indicates whether the contained value is an array or not.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public bool IsArray
    {
        get;
    } // IsArray

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Indicates whether the variant is null.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public bool IsNull
    {
        get
        {
            return (this.BuiltInType == BuiltInType.Null);
        }
    }

    /// <summary>
    /// Default-constructed, so it has BuiltInType.Null and a null value. IsNull looks only at
    /// BuiltInType.
    /// </summary>
    public static Variant Null = new Variant();

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// The contained value.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    public object Value
    {
        get;
    } // Value

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Reads a value from a stream in UA Binary encoding.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    internal static Variant ReadBinary(Stream stream)
    {
        // Nested variants and data values recurse through here. Deep nesting therefore throws
        // InsufficientExecutionStackException rather than overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        byte encodingByte = stream.ReadFullByte();
        // The low 6 bits give the type, 0x40 flags array dimensions and 0x80 flags an array. For
        // example, 0x86 is an array of type 6 without dimensions.
        BuiltInType builtInType = (BuiltInType)(encodingByte & 0x3f); // mask bottom 6 bits
        bool isArray = ((encodingByte & 0x80) != 0); // bit #8
        object value = (isArray ?
            ReadArray(stream, builtInType, (encodingByte & 0x40) != 0) : // has array dimensions bit #7
            ReadBuiltIn(stream, builtInType, false));
        return new Variant(builtInType, value, isArray);
    } // ReadBinary

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Writes the specified value to a stream in UA Binary encoding.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    internal static void WriteBinary(Stream stream, Variant variant)
    {
        // The dimensions bit is never set, so arrays are always written as one-dimensional.
        byte encodingByte = (byte)variant.BuiltInType;
        if (variant.IsArray)
            encodingByte |= 0x80; // ArrayValues
        stream.WriteByte(encodingByte);
        if (variant.IsArray)
            WriteArray(stream, variant.BuiltInType, (object[])variant.Value);
        else
            WriteBuiltIn(stream, variant.BuiltInType, variant.Value);
    } // WriteBinary

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Reads an array from a stream in UA Binary encoding.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    private static object[] ReadArray(Stream stream, BuiltInType builtInType, bool hasArrayDimensions)
    {
        // A length of -1 stands for a null array. When the stream can seek, the length is bounded
        // by the bytes left. On a non-seekable stream only the sign is checked, so the elements
        // are collected as they are read.
        int length = stream.ReadInt32();
        if (length < -1)
            throw new ApplicationException("Array length negative.");
        if (stream.CanSeek && length > stream.Length - stream.Position)
            throw new ApplicationException("Array length exceeds available data.");
        List<object> array = (length == -1) ? null : new List<object>();
        for (int index = 0; index < length; index++)
            array.Add(ReadBuiltIn(stream, builtInType, true));
        if (hasArrayDimensions)
        {
            // Dimensions are skipped, not kept, so the result is always a flat array. For example,
            // 3 dimensions skip 12 bytes.
            int dimensionCount = stream.ReadInt32();
            if (dimensionCount < 0)
                throw new ApplicationException("Array dimensions length negative.");
            for (int index = 0; index < dimensionCount; index++)
                stream.ReadInt32(); // skip this data
        }
        return array?.ToArray();
    } // ReadArray

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Reads a single built-in value from a stream in UA Binary encoding.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    private static object ReadBuiltIn(Stream stream, BuiltInType builtInType, bool inArray)
    {
        switch (builtInType)
        {
            case BuiltInType.Null:
                return null;
            case BuiltInType.Boolean:
                return stream.ReadBoolean();
            case BuiltInType.SByte:
                return stream.ReadSByte();
            case BuiltInType.Byte:
                return stream.ReadFullByte();
            case BuiltInType.Int16:
                return stream.ReadInt16();
            case BuiltInType.UInt16:
                return stream.ReadUInt16();
            case BuiltInType.Int32:
                return stream.ReadInt32();
            case BuiltInType.UInt32:
            case BuiltInType.StatusCode:
                return stream.ReadUInt32();
            case BuiltInType.Int64:
            case BuiltInType.DateTime:
                return stream.ReadInt64();
            case BuiltInType.UInt64:
                return stream.ReadUInt64();
            case BuiltInType.Float:
                return stream.ReadFloat();
            case BuiltInType.Double:
                return stream.ReadDouble();
            case BuiltInType.String:
            case BuiltInType.XmlElement:
                // String and XmlElement share the string read. ByteString's limit has the same size.
                return stream.ReadString(Client.MaximumStringLength);
            case BuiltInType.Guid:
                return stream.ReadGuid();
            case BuiltInType.ByteString:
                return stream.ReadByteString(Client.MaximumByteStringLength);
            case BuiltInType.NodeId:
                return NodeId.ReadBinary(stream);
            // LocalizedText is carried as a plain string through the stream helpers, matching the
            // string check in ValueTypeValid.
            case BuiltInType.LocalizedText:
                return stream.ReadLocalizedText();
            case BuiltInType.DataValue:
                return DataValue.ReadBinary(stream);
            case BuiltInType.Variant:
                // A Variant directly inside a Variant is rejected. Only array elements may be
                // Variants, which matches ValueTypeValid.
                if (!inArray)
                    throw new ApplicationException("Variant not in an array.");
                return Variant.ReadBinary(stream);
            default:
                throw new ApplicationException("Built-in type unsupported.");
        } // switch
    } // ReadBuiltIn

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Writes the specified array to a stream in UA Binary encoding.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    private static void WriteArray(Stream stream, BuiltInType builtInType, object[] array)
    {
        // The element count goes first (-1 for a null array), then each element with no type byte
        // of its own. Nested Variants are the exception, because Variant.WriteBinary writes their
        // encoding byte.
        int count = array?.Length ?? -1;
        stream.WriteInt32(count);
        for(int index = 0; index < count; index++)
            WriteBuiltIn(stream, builtInType, array[index]);
    } // WriteArray

    ////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Writes the specified single value to a stream in UA Binary encoding.
    /// </summary>
    ////////////////////////////////////////////////////////////////////////////////

    private static void WriteBuiltIn(Stream stream, BuiltInType builtInType, object value)
    {
        // The casts here rely on the constructor's type check. Null writes nothing after the
        // encoding byte.
        switch (builtInType)
        {
            case BuiltInType.Boolean:
                stream.WriteBoolean((bool)value);
                break;
            case BuiltInType.SByte:
                stream.WriteSByte((sbyte)value);
                break;
            case BuiltInType.Byte:
                stream.WriteByte((byte)value);
                break;
            case BuiltInType.Int16:
                stream.WriteInt16((short)value);
                break;
            case BuiltInType.UInt16:
                stream.WriteUInt16((ushort)value);
                break;
            case BuiltInType.Int32:
                stream.WriteInt32((int)value);
                break;
            case BuiltInType.UInt32:
            case BuiltInType.StatusCode:
                stream.WriteUInt32((uint)value);
                break;
            case BuiltInType.Int64:
                stream.WriteInt64((long)value);
                break;
            case BuiltInType.UInt64:
                stream.WriteUInt64((ulong)value);
                break;
            case BuiltInType.Float:
                stream.WriteFloat((float)value);
                break;
            case BuiltInType.Double:
                stream.WriteDouble((double)value);
                break;
            case BuiltInType.String:
            case BuiltInType.XmlElement:
                stream.WriteString((string)value, Client.MaximumStringLength);
                break;
            case BuiltInType.DateTime:
                stream.WriteInt64((long)value);
                break;
            case BuiltInType.Guid:
                stream.WriteGuid((System.Guid)value);
                break;
            case BuiltInType.ByteString:
                stream.WriteByteString((byte[])value, Client.MaximumByteStringLength);
                break;
            case BuiltInType.NodeId:
                NodeId.WriteBinary(stream, (NodeId)value);
                break;
            case BuiltInType.LocalizedText:
                stream.WriteLocalizedText((string)value);
                break;
            case BuiltInType.DataValue:
                DataValue.WriteBinary(stream, (DataValue)value);
                break;
            case BuiltInType.Variant:
                Variant.WriteBinary(stream, (Variant)value);
                break;
            case BuiltInType.Null:
                break;
            default:
                throw new ApplicationException("Built-in type unsupported.");
        } // switch
    } // WriteBuiltIn
} // struct Variant

} // namespace BriviNex.PicoOpc.UA
