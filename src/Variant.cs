/*
 * Wraps a native variant handle in a managed class. Write-only setters and Set methods put
 * scalars, arrays, qualified names and localized text into the handle. Nullable As getters read
 * values back and return null when the native call reports failure or the stored type does not
 * match. Value picks a getter from DataType and whether the handle holds an array, and ToString
 * builds a short preview on top of Value and the getters. DecodeStructured passes ExtensionObject
 * content to a StructDecoder. A variant made by the public constructor owns its handle and frees
 * it in Dispose; one built from a borrowed handle never frees it.
 */
using System;
using System.Runtime.InteropServices;

namespace FenleVo;

//封装传输数据类型的结构。支持多种类型数据和简单数组。
public sealed class Variant : IDisposable
{
    /// <summary>
    /// True only when Dispose should free the native handle; set by the public constructor or by
    /// the ownsHandle argument.
    /// </summary>
    private bool _owns;

    internal IntPtr Handle { get; private set; }

    //获取一个Variant对象
    public Variant()
    {
        Handle = DLL.GarlavexUa_Variant_New();
        _owns = true;
    }

    //借用C库函数返回的Handle，不接管释放权。
    internal Variant(IntPtr borrowed) : this(borrowed, ownsHandle: false) { }

    /// <summary>
    /// With ownsHandle false the handle must stay valid for as long as this wrapper is used,
    /// because Dispose leaves it alone.
    /// </summary>
    internal Variant(IntPtr handle, bool ownsHandle)
    {
        Handle = handle;
        _owns = ownsHandle;
    }

    /// <summary>Standard OPC UA built-in type ID.</summary>
    public BuiltinType DataType => (BuiltinType)DLL.GarlavexUa_Variant_GetType(Handle);

    //设置指定类型的内容

    public bool Boolean { set => DLL.GarlavexUa_Variant_SetBoolean(Handle, value ? 1 : 0); }
    /// <summary>
    /// Each setter replaces the handle's content with a scalar of the named type.
    /// </summary>
    public byte Byte { set => DLL.GarlavexUa_Variant_SetByte(Handle, value); }
    public short Int16 { set => DLL.GarlavexUa_Variant_SetInt16(Handle, value); }
    public int Int32 { set => DLL.GarlavexUa_Variant_SetInt32(Handle, value); }
    public uint UInt32 { set => DLL.GarlavexUa_Variant_SetUInt32(Handle, value); }
    public long Int64 { set => DLL.GarlavexUa_Variant_SetInt64(Handle, value); }
    public ulong UInt64 { set => DLL.GarlavexUa_Variant_SetUInt64(Handle, value); }
    public float Float { set => DLL.GarlavexUa_Variant_SetFloat(Handle, value); }
    public double Double { set => DLL.GarlavexUa_Variant_SetDouble(Handle, value); }
    public string? String { set => DLL.GarlavexUa_Variant_SetString(Handle, value); }
    /// <summary>
    /// The array length is read for the call, so a null array throws NullReferenceException before
    /// reaching native code.
    /// </summary>
    public byte[] ByteString { set => DLL.GarlavexUa_Variant_SetByteString(Handle, value, value.Length); }
    /// <summary>
    /// The value is converted with ToFileTimeUtc into 100-nanosecond ticks from the Windows
    /// file-time epoch; a date before that epoch makes ToFileTimeUtc throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    public DateTime DateTime { set => DLL.GarlavexUa_Variant_SetDateTime(Handle, value.ToFileTimeUtc()); }

    //获取相应类型的内容
    public bool? AsBoolean => DLL.GarlavexUa_Variant_GetBoolean(Handle, out int b) != 0 ? b != 0 : null;
    /// <summary>
    /// Scalar getters rely on the native call returning nonzero on success with the value in the
    /// out parameter; zero gives null rather than a default number.
    /// </summary>
    public int? AsInt32 => DLL.GarlavexUa_Variant_GetInt32(Handle, out int v) != 0 ? v : null;
    public uint? AsUInt32 => DLL.GarlavexUa_Variant_GetUInt32(Handle, out uint v) != 0 ? v : null;
    public long? AsInt64 => DLL.GarlavexUa_Variant_GetInt64(Handle, out long v) != 0 ? v : null;
    public double? AsDouble => DLL.GarlavexUa_Variant_GetDouble(Handle, out double v) != 0 ? v : null;
    public string? AsString
    {
        get
        {
            IntPtr p = DLL.GarlavexUa_Variant_GetString(Handle);
            // A zero pointer gives null; otherwise the UTF-8 bytes are copied into a managed
            // string.
            return p == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(p);
        }
    }
    public byte[]? AsByteString
    {
        get
        {
            if (DLL.GarlavexUa_Variant_GetByteString(Handle, out IntPtr p, out int len) == 0) return null;
            // Math.Max turns a negative reported length into an empty array, and the bytes are
            // copied so the result does not point into native memory.
            var bytes = new byte[Math.Max(len, 0)];
            if (len > 0) Marshal.Copy(p, bytes, 0, len);
            return bytes;
        }
    }
    public DateTime? AsDateTime
    {
        get
        {
            long ft = DLL.GarlavexUa_Variant_GetDateTime(Handle);
            // Only positive file times are converted; zero or negative results come back as null.
            return ft > 0 ? DateTime.FromFileTimeUtc(ft) : null;
        }
    }

    //设置限定名类型
    /// <summary>Store a fully-qualified name (namespace index + name).</summary>
    public void SetQualifiedName(ushort namespaceIndex, string name)
        => DLL.GarlavexUa_Variant_SetQualifiedName(Handle, namespaceIndex, name);

    public void SetQualifiedName(QualifiedName qn)
        => DLL.GarlavexUa_Variant_SetQualifiedName(Handle, qn.NamespaceIndex, qn.Name);

    /// <summary>QualifiedName content; null when DataType mismatches.</summary>
    public QualifiedName? AsQualifiedName
    {
        get
        {
            // The type check runs first, so the native getter is asked only when a qualified name
            // is stored; a missing name pointer gives a QualifiedName with a null name.
            if (DataType != BuiltinType.QualifiedName) return null;
            if (DLL.GarlavexUa_Variant_GetQualifiedName(Handle, out ushort ns, out IntPtr namePtr) == 0) return null;
            string? name = namePtr != IntPtr.Zero ? Marshal.PtrToStringUTF8(namePtr) : null;
            return new QualifiedName(ns, name);
        }
    }

    //设置本地化文本
    /// <summary>Store locale + text.</summary>
    public void SetLocalizedText(string? locale, string? text)
        => DLL.GarlavexUa_Variant_SetLocalizedText(Handle, locale, text);

    public void SetLocalizedText(LocalizedText lt)
        => DLL.GarlavexUa_Variant_SetLocalizedText(Handle, lt.Locale, lt.Text);

    /// <summary>LocalizedText content; null when DataType mismatches.</summary>
    public LocalizedText? AsLocalizedText
    {
        get
        {
            if (DataType != BuiltinType.LocalizedText) return null;
            // Locale and text are decoded independently, so either one may be null in the result.
            if (DLL.GarlavexUa_Variant_GetLocalizedText(Handle, out IntPtr l, out IntPtr t) == 0) return null;
            return new LocalizedText(l != IntPtr.Zero ? Marshal.PtrToStringUTF8(l) : null,
                                     t != IntPtr.Zero ? Marshal.PtrToStringUTF8(t) : null);
        }
    }

    // ---------- Generic array support ----------

    /// <summary>True when the variant wraps a simple (non-matrix) array.</summary>
    public bool IsArray => DLL.GarlavexUa_Variant_GetArrayLength(Handle) >= 0;

    /// <summary>Number of elements when IsArray, otherwise -1.</summary>
    public int ArrayLength => DLL.GarlavexUa_Variant_GetArrayLength(Handle);

    // Setters.
    public void SetBooleanArray(bool[]? values)
    {
        // A null array is sent as a null pointer with length 0; otherwise each bool is widened to
        // 1 or 0 in an int array for the native setter.
        if (values == null) { DLL.GarlavexUa_Variant_SetBooleanArray(Handle, null, 0); return; }
        var narrow = new int[values.Length];
        for (int i = 0; i < values.Length; i++) narrow[i] = values[i] ? 1 : 0;
        DLL.GarlavexUa_Variant_SetBooleanArray(Handle, narrow, values.Length);
    }
    /// <summary>
    /// Numeric array setters pass the managed array with its length, or null and 0 when the array
    /// is null.
    /// </summary>
    public void SetInt32Array(int[]? values)
        => DLL.GarlavexUa_Variant_SetInt32Array(Handle, values, values != null ? values.Length : 0);

    public void SetUInt32Array(uint[]? values)
        => DLL.GarlavexUa_Variant_SetUInt32Array(Handle, values, values != null ? values.Length : 0);

    public void SetInt64Array(long[]? values)
        => DLL.GarlavexUa_Variant_SetInt64Array(Handle, values, values != null ? values.Length : 0);

    public void SetFloatArray(float[]? values)
        => DLL.GarlavexUa_Variant_SetFloatArray(Handle, values, values != null ? values.Length : 0);

    public void SetDoubleArray(double[]? values)
        => DLL.GarlavexUa_Variant_SetDoubleArray(Handle, values, values != null ? values.Length : 0);

    public void SetStringArray(string?[]? values)
    {
        // Null and empty input take the same path and send a zero pointer with count 0.
        int count = values != null ? values.Length : 0;
        if (count == 0)
        {
            DLL.GarlavexUa_Variant_SetStringArray(Handle, IntPtr.Zero, 0);
            return;
        }
        // The native setter receives one unmanaged block of count pointers, each pointing to a
        // UTF-8 copy of one string or zero for a null entry; with count 3 in a 64-bit process the
        // block is 24 bytes and entry i sits at offset i*8.
        IntPtr buf = Marshal.AllocHGlobal(IntPtr.Size * count);
        var ptrs = new IntPtr[count];
        try
        {
            for (int i = 0; i < count; i++)
            {
                ptrs[i] = values![i] == null ? IntPtr.Zero
                         : Marshal.StringToCoTaskMemUTF8(values[i]);
                Marshal.WriteIntPtr(buf, i * IntPtr.Size, ptrs[i]);
            }
            DLL.GarlavexUa_Variant_SetStringArray(Handle, buf, count);
        }
        finally
        {
            // All copies are freed once the native call returns, even on exception, so the native
            // side must take its own copy during the call.
            for (int i = 0; i < count; i++) if (ptrs[i] != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrs[i]);
            Marshal.FreeHGlobal(buf);
        }
    }

    // Getters. Null if not an array, data type mismatches or the read fails.
    public bool[]? AsBooleanArray
    {
        get
        {
            // Array getters share one pattern: a negative length (not an array) or a different
            // element type gives null, length 0 gives an empty array without a copy call, and a
            // copy count other than n, for example 4 of 5, gives null.
            int n = DLL.GarlavexUa_Variant_GetArrayLength(Handle);
            if (n < 0 || DataType != BuiltinType.Boolean) return null;
            if (n == 0) return Array.Empty<bool>();
            var narrow = new int[n];
            if (DLL.GarlavexUa_Variant_GetBooleanArray(Handle, narrow, n) != n) return null;
            var result = new bool[n];
            for (int i = 0; i < n; i++) result[i] = narrow[i] != 0;
            return result;
        }
    }

    public int[]? AsInt32Array
    {
        get
        {
            int n = DLL.GarlavexUa_Variant_GetArrayLength(Handle);
            if (n < 0 || DataType != BuiltinType.Int32) return null;
            if (n == 0) return Array.Empty<int>();
            var result = new int[n];
            return DLL.GarlavexUa_Variant_GetInt32Array(Handle, result, n) == n ? result : null;
        }
    }

    public uint[]? AsUInt32Array
    {
        get
        {
            int n = DLL.GarlavexUa_Variant_GetArrayLength(Handle);
            if (n < 0 || DataType != BuiltinType.UInt32) return null;
            if (n == 0) return Array.Empty<uint>();
            var result = new uint[n];
            return DLL.GarlavexUa_Variant_GetUInt32Array(Handle, result, n) == n ? result : null;
        }
    }

    public long[]? AsInt64Array
    {
        get
        {
            int n = DLL.GarlavexUa_Variant_GetArrayLength(Handle);
            if (n < 0 || DataType != BuiltinType.Int64) return null;
            if (n == 0) return Array.Empty<long>();
            var result = new long[n];
            return DLL.GarlavexUa_Variant_GetInt64Array(Handle, result, n) == n ? result : null;
        }
    }

    public float[]? AsFloatArray
    {
        get
        {
            int n = DLL.GarlavexUa_Variant_GetArrayLength(Handle);
            if (n < 0 || DataType != BuiltinType.Float) return null;
            if (n == 0) return Array.Empty<float>();
            var result = new float[n];
            return DLL.GarlavexUa_Variant_GetFloatArray(Handle, result, n) == n ? result : null;
        }
    }

    public double[]? AsDoubleArray
    {
        get
        {
            int n = DLL.GarlavexUa_Variant_GetArrayLength(Handle);
            if (n < 0 || DataType != BuiltinType.Double) return null;
            if (n == 0) return Array.Empty<double>();
            var result = new double[n];
            return DLL.GarlavexUa_Variant_GetDoubleArray(Handle, result, n) == n ? result : null;
        }
    }

    public string?[]? AsStringArray
    {
        get
        {
            int n = DLL.GarlavexUa_Variant_GetArrayLength(Handle);
            // Text arrays are accepted for String, LocalizedText and QualifiedName element types;
            // items are fetched one native call at a time, and a zero item pointer becomes a null
            // element.
            if (n < 0) return null;
            switch (DataType)
            {
                case BuiltinType.String:
                case BuiltinType.LocalizedText:
                case BuiltinType.QualifiedName:
                    break;
                default:
                    return null;
            }
            if (n == 0) return Array.Empty<string>();
            var result = new string?[n];
            for (int i = 0; i < n; i++)
            {
                IntPtr p = DLL.GarlavexUa_Variant_GetStringArrayItem(Handle, i);
                result[i] = p != IntPtr.Zero ? Marshal.PtrToStringUTF8(p) : null;
            }
            return result;
        }
    }

    /// <summary>
    /// 获取解析后的变体实际值对象。
    /// </summary>
    public object? Value
    {
        get
        {
            // Array element types without a matching getter, such as Byte or Int16, give null
            // here, and the scalar switch below does the same for unlisted types.
            if (IsArray)
            {
                switch (DataType)
                {
                    case BuiltinType.Boolean: return AsBooleanArray;
                    case BuiltinType.Int32: return AsInt32Array;
                    case BuiltinType.UInt32: return AsUInt32Array;
                    case BuiltinType.Int64: return AsInt64Array;
                    case BuiltinType.Float: return AsFloatArray;
                    case BuiltinType.Double: return AsDoubleArray;
                    case BuiltinType.String: return AsStringArray;
                    case BuiltinType.LocalizedText: return AsStringArray;
                    case BuiltinType.QualifiedName: return AsStringArray;
                    default: return null;
                }
            }
            switch (DataType)
            {
                case BuiltinType.Boolean: return AsBoolean;
                case BuiltinType.Int32: return AsInt32;
                case BuiltinType.UInt32: return AsUInt32;
                case BuiltinType.Int64: return AsInt64;
                case BuiltinType.Double: return AsDouble;
                // A Float scalar is read through AsDouble, so callers receive a boxed double
                // rather than a float.
                case BuiltinType.Float: return AsDouble;
                case BuiltinType.String: return AsString;
                case BuiltinType.DateTime: return AsDateTime;
                case BuiltinType.QualifiedName: return AsQualifiedName;
                case BuiltinType.LocalizedText: return AsLocalizedText;
                case BuiltinType.Null: return null;
                default: return null;
            }
        }
    }

    /// <summary>String representation of the value (or "&lt;TypeName&gt;" for opaque types).</summary>
    public override string ToString()
    {
        if (IsArray)
        {
            int n = ArrayLength;
            // Zero length prints "<Int32[]>" style text, and an element type that Value cannot
            // return prints "<Type[n]>" with the length.
            if (n <= 0) return $"<{DataType}[]>";
            var value = Value as System.Collections.IEnumerable;
            if (value == null) return $"<{DataType}[{n}]>";
            int count = 0;
            var stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append('[');
            // At most four elements are printed, so an Int32 array holding 1 to 6 gives "[1, 2, 3,
            // 4, ... (6 项)]".
            foreach (object? item in value)
            {
                if (count > 0) stringBuilder.Append(", ");
                stringBuilder.Append(item ?? "null");
                if (++count >= 4) break;
            }
            // The count suffix appears only when more elements exist than were printed.
            if (n > count) stringBuilder.Append($", ... ({n} 项)");
            stringBuilder.Append(']');
            return stringBuilder.ToString();
        }
        switch (DataType)
        {
            case BuiltinType.Boolean: return AsBoolean?.ToString() ?? "null";
            case BuiltinType.String: return AsString ?? "null";
            case BuiltinType.NodeId: return AsString ?? "null";
            case BuiltinType.DateTime: return AsDateTime?.ToString("o") ?? "null";
            case BuiltinType.Null: return "<null>";
            // Integer cases fall back to AsDouble when the typed getter fails, and unlisted types
            // try Double, Int64, UInt32 and Int32 in turn before printing the type name in angle
            // brackets.
            case BuiltinType.Int32: return AsInt32?.ToString() ?? AsDouble?.ToString() ?? "null";
            case BuiltinType.UInt32: return AsUInt32?.ToString() ?? AsDouble?.ToString() ?? "null";
            case BuiltinType.Int64: return AsInt64?.ToString() ?? AsDouble?.ToString() ?? "null";
            case BuiltinType.QualifiedName: return AsQualifiedName?.ToString() ?? "null";
            case BuiltinType.LocalizedText: return AsLocalizedText?.ToString() ?? "null";
            default: return AsDouble?.ToString() ?? AsInt64?.ToString() ?? AsUInt32?.ToString() ?? AsInt32?.ToString() ?? $"<{DataType}>";
        }
    }

    /// <summary>
    /// Decode this (ExtensionObject) variant into a field dictionary using the
    /// given decoder. Returns null if the decoder is null or the variant is not
    /// an ExtensionObject.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, object?>? DecodeStructured(StructDecoder decoder)
    {
        // Both guards return before the decoder is used, so a null decoder or any
        // non-ExtensionObject content gives null.
        if (decoder == null) return null;
        if (DataType != BuiltinType.ExtensionObject) return null;
        return decoder.Decode(this);
    }

    /// <summary>
    /// Typed decode into a user-declared type. Returns default(T)
    /// if the decoder is null or the variant is not an ExtensionObject.
    /// </summary>
    public T? DecodeStructured<T>(StructDecoder decoder) where T : new()
    {
        // Same guards as the untyped overload; default(T) is null for reference types but a
        // zero-initialised value when T is a struct.
        if (decoder == null) return default;
        if (DataType != BuiltinType.ExtensionObject) return default;
        return decoder.Decode<T>(this);
    }

    // Free the C variant when this wrapper owns the handle.
    public void Dispose()
    {
        // Handle is zeroed after freeing, so a second Dispose does nothing; borrowed handles are
        // never freed here.
        if (_owns && Handle != IntPtr.Zero)
        {
            DLL.GarlavexUa_Variant_Delete(Handle);
            Handle = IntPtr.Zero;
        }
    }
}
