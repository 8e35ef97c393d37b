/*
 * Wraps a native data-value handle and decodes structured binary payloads into ordinal-keyed
 * dictionaries or plain objects. DataValue reads the value, status and timestamps from the native
 * layer on every property access, and frees the handle on Dispose only when it owns it.
 * StructDecoder's DecodeBody looks up a StructDefinition by data type id, fetching it through
 * GarlavexOpcUa.Read and caching it under a lock. It then walks the definition's fields with a
 * BinaryReader, recursing into nested definitions. MapToObject copies the resulting dictionary
 * onto a new T by matching member names through reflection.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace FenleVo
{
    // ================= DataValue =================
    public sealed class DataValue : IDisposable
    {
        /// <summary>
        /// Native pointer that every accessor passes to the DLL; it becomes IntPtr.Zero once an
        /// owning instance is disposed.
        /// </summary>
        internal IntPtr Handle { get; private set; }
        /// <summary>
        /// True when this wrapper must free the handle; non-owning wrappers leave the native memory
        /// alone on Dispose.
        /// </summary>
        private readonly bool _owns;
        internal DataValue(IntPtr handle, bool ownsHandle = true)
        {
            Handle = handle; _owns = ownsHandle;
        }

        /// <summary>
        /// Each access asks the native layer again and builds a new Variant around the returned
        /// pointer, so callers reading it several times should keep one local copy.
        /// </summary>
        public Variant Value => new Variant(DLL.GarlavexUa_DataValue_GetValue(Handle));
        public StatusCode Status => (StatusCode)DLL.GarlavexUa_DataValue_GetStatus(Handle);
        /// <summary>
        /// Only an exact match with Good counts, so every other status code, including non-bad
        /// ones, yields false.
        /// </summary>
        public bool IsGood => Status == StatusCode.Good;

        public DateTime? ServerTimestamp
        {
            get
            {
                // The native value is a Windows FILETIME in 100 ns ticks; zero or a negative value
                // means no timestamp and maps to null rather than to the 1601 epoch.
                long ft = DLL.GarlavexUa_DataValue_GetServerTimestamp(Handle);
                return ft > 0 ? DateTime.FromFileTimeUtc(ft) : null;
            }
        }

        public DateTime? SourceTimestamp
        {
            get
            {
                long ft = DLL.GarlavexUa_DataValue_GetSourceTimestamp(Handle);
                return ft > 0 ? DateTime.FromFileTimeUtc(ft) : null;
            }
        }

        /// <summary>
        /// Makes several native calls (value, status and source timestamp); a missing source
        /// timestamp formats as an empty time after the @.
        /// </summary>
        public override string ToString()
            => $"{Value} [{Status}] @{SourceTimestamp:HH:mm:ss.fff}";

        public void Dispose()
        {
            // Setting Handle to zero afterwards makes a second Dispose a no-op, so the native
            // delete runs at most once.
            if (_owns && Handle != IntPtr.Zero)
            {
                DLL.GarlavexUa_DataValue_Delete(Handle);
                Handle = IntPtr.Zero;
            }
        }
    }

    // ================= OPC UA Structured DataType 运行时解码 =================

    /// <summary>
    /// 一个 Structure DataType 的运行时定义，对应 OPC UA 节点 DataTypeDefinition
    /// (属性 ID 23) 解析得到的结构描述。
    /// </summary>
    public sealed class StructDefinition
    {
        public string Name { get; set; }
        public string DataTypeId { get; set; }            // 这个 structure 自身的 NodeId（i= / ns= 形式）
        public string BaseDataType { get; set; }          // 父类型 NodeId
        /// <summary>
        /// Selects the wire layout in ReadStruct: union kinds read a selector, and only
        /// StructureWithOptionalFields reads an encoding mask.
        /// </summary>
        public StructureKind Kind { get; set; }
        public string DefaultEncodingId { get; set; }

        public List<StructField> Fields { get; set; } = new List<StructField>();

        /// <summary>
        /// Both union kinds decode identically here: a 1-based selector followed by a single field
        /// value.
        /// </summary>
        public bool IsUnion => Kind == StructureKind.Union
                            || Kind == StructureKind.UnionWithSubtypedValues;
        // 带可选字段的结构在编码里有 32 位 EncodingMask
        public bool HasOptionalFields => Kind == StructureKind.StructureWithOptionalFields;
    }

    /// <summary>StructDefinition 里的单个字段。</summary>
    public sealed class StructField
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string DataType { get; set; }       // DataType NodeId（内置类型或自定义类型）
        /// <summary>
        /// ReadField treats 0 and any value of 1 or more as a length-prefixed array; every negative
        /// rank is read as a scalar.
        /// </summary>
        public int ValueRank { get; set; } = -1;          // -1=Scalar, 1=1D Array
        public uint[] ArrayDimensions { get; set; }       // 多维数组维度; 常规数组为 null
        public uint MaxStringLength { get; set; }         // 0 = unlimited
        /// <summary>
        /// Bits of the mask are assigned by position among optional fields only, not among all
        /// fields.
        /// </summary>
        public bool IsOptional { get; set; }              // encodingMask 比特之一
    }

    /// <summary>
    /// 把 ExtensionObject 体依据运行时的 DataTypeDefinition 解码成
    /// Dictionary&lt;string,object&gt;(以及可选的 POCO)。
    /// 
    /// Decode 从原生层取出 ExtensionObject 体和它的 DataType，交给 DecodeBody；
    /// 已有 body 时也可以直接调用 DecodeBody。
    /// </summary>
    public sealed class StructDecoder
    {
        // 缓存：TypeId → StructDefinition
        private readonly Dictionary<string, StructDefinition> _cache
            = new Dictionary<string, StructDefinition>(StringComparer.Ordinal);

        /// <summary>
        /// Reserved keys start with an underscore, which keeps them apart from field names and
        /// makes MapToObject skip them.
        /// </summary>
        public const string StatusKey = "_status";
        public const string TypeIdKey = "_typeId";

        private readonly GarlavexOpcUa _ua;

        public StructDecoder(GarlavexOpcUa ua)
        {
            // The client is used only to fetch definitions on cache misses; a null client is
            // rejected up front.
            _ua = ua ?? throw new ArgumentNullException(nameof(ua));
        }

        // ---------- 缓存管理 ----------

        public void ClearCache()
        {
            // Dropping the cache forces the next decode of each type to read its definition from
            // the server again.
            lock (_cache) _cache.Clear();
        }

        public int CachedDefinitionCount
        {
            get { lock (_cache) return _cache.Count; }
        }

        // ---------- 主入口 ----------

        /// <summary>
        /// 把 DataValue.Value 指向的 ExtensionObject 体解成 Dict。
        /// Variant.DataType == ExtensionObject 才会走这条。
        /// </summary>
        public Dictionary<string, object?>? Decode(Variant? v)
        {
            if (v == null) return null;
            // Anything other than an extension object yields null, so callers can tell "not a
            // structure" from a decoded result.
            if (v.DataType != BuiltinType.ExtensionObject) return null;

            // The body goes to DecodeBody with its data type id. When that yields nothing, the result
            // is a dictionary whose only entries are the status and type-id keys, so the caller gets a
            // non-null result that carries the explanation.
            var body = ExtensionObjectBody(v, out string typeId);
            return DecodeBody(body, typeId) ?? new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                [StatusKey] = $"ExtensionObject of data type '{typeId}' has no body or no readable DataTypeDefinition.",
                [TypeIdKey] = typeId,
            };
        }

        /// <summary>
        /// 把 DataValue 解成一个强类型 POCO。字段名、大小写需要和字典 key 一一对应。
        /// 
        /// 限制：POCO 的字段名在编译时固定，而 ExtensionObject 的实际 schema
        /// 是服务器运行时发来的，所以要求规范里的字段名和你的类型成员名一致
        /// (大小写敏感)。不一致请用 Decode() 拿 Dictionary 自己映射。
        /// </summary>
        public T? Decode<T>(Variant? v) where T : new()
        {
            // Null from Decode becomes default(T), which is null for reference types.
            var dict = Decode(v);
            if (dict == null) return default;
            return MapToObject<T>(dict);
        }

        // ---------- 体的实际解码 ----------

        public Dictionary<string, object?>? DecodeBody(byte[] body, string dataTypeNodeId)
        {
            // An empty body is treated like a missing one and yields null, not an empty
            // dictionary.
            if (body == null || body.Length == 0) return null;

            var def = LoadDefinition(dataTypeNodeId);
            if (def == null) return null;

            // The stream is read-only and seekable, which is what lets EnsureAvailable check
            // declared lengths against the bytes left.
            using var ms = new System.IO.MemoryStream(body, writable: false);
            using var br = new System.IO.BinaryReader(ms);
            return ReadStruct(br, def);
        }

        /// <summary>
        /// Returns the cached definition when present; otherwise reads attribute 23 of the node,
        /// parses it and caches it. Every failure path returns null, which ReadScalar treats as
        /// "not a known structure".
        /// </summary>
        private StructDefinition LoadDefinition(string dataTypeNodeId)
        {
            if (string.IsNullOrEmpty(dataTypeNodeId)) return null;

            // The lock covers only the lookup, not the server read, so two threads missing on the
            // same id may both query the server; the later indexer write simply replaces the
            // earlier one.
            lock (_cache)
            {
                if (_cache.TryGetValue(dataTypeNodeId, out var cached))
                    return cached;
            }

            // 返回 GarlavexUA 内的 DataValue — 记得 dispose
            DataValue dv = null;
            try
            {
                dv = _ua.Read(dataTypeNodeId, AttributeId.DataTypeDefinition);
                // A bad status is not cached, so the same id is tried against the server again on
                // the next call.
                if (dv == null || !dv.IsGood) return null;

                // 解析这个属性里返回的 DataTypeDefinition
                var def = ParseDefinitionFromVariant(dv.Value, dataTypeNodeId);
                if (def == null) return null;

                lock (_cache)
                {
                    _cache[dataTypeNodeId] = def;
                }
                return def;
            }
            catch
            {
                // Any exception from the read or the parse is swallowed and reported as null, the
                // same as an unknown type.
                return null;
            }
            finally
            {
                // Runs on every path, including the early returns and the caught exception, so the
                // native value is always freed.
                dv?.Dispose();
            }
        }

        /// <summary>
        /// Copies an ExtensionObject value's binary body out of the native layer, with its data type
        /// id; null when the value carries none.
        /// </summary>
        private static byte[] ExtensionObjectBody(Variant v, out string typeId)
        {
            typeId = null;
            if (DLL.GarlavexUa_Variant_GetExtensionObject(v.Handle, out IntPtr typePtr, out IntPtr bodyPtr, out int len) == 0)
                return null;
            typeId = Marshal.PtrToStringUTF8(typePtr);
            var body = new byte[Math.Max(len, 0)];
            if (len > 0) Marshal.Copy(bodyPtr, body, 0, len);
            return body;
        }

        private StructDefinition ParseDefinitionFromVariant(Variant v, string nodeId)
        {
            // The value is a StructureDefinition extension object: DefaultEncodingId, BaseDataType,
            // StructureType, then the fields, each Name, Description, DataType, ValueRank,
            // ArrayDimensions, MaxStringLength and IsOptional.
            var body = ExtensionObjectBody(v, out _);
            if (body == null || body.Length == 0) return null;
            using var br = new System.IO.BinaryReader(new System.IO.MemoryStream(body, writable: false));
            var def = new StructDefinition
            {
                DataTypeId = nodeId,
                DefaultEncodingId = (string)ReadUaNodeId(br),
                BaseDataType = (string)ReadUaNodeId(br),
                Kind = (StructureKind)br.ReadInt32(),
            };
            int count = br.ReadInt32();
            EnsureAvailable(br, count);
            for (int i = 0; i < count; i++)
            {
                var f = new StructField { Name = ReadUaString(br), Description = ReadUaLocalizedText(br).Text };
                f.DataType = (string)ReadUaNodeId(br);
                f.ValueRank = br.ReadInt32();
                int dims = br.ReadInt32();
                if (dims >= 0)
                {
                    EnsureAvailable(br, dims);
                    f.ArrayDimensions = new uint[dims];
                    for (int d = 0; d < dims; d++) f.ArrayDimensions[d] = br.ReadUInt32();
                }
                f.MaxStringLength = br.ReadUInt32();
                f.IsOptional = br.ReadByte() != 0;
                def.Fields.Add(f);
            }
            return def;
        }

        // ---------- 二进制体解码 ----------

        private Dictionary<string, object?> ReadStruct(System.IO.BinaryReader br, StructDefinition def)
        {
            // Ordinal comparison makes field lookup case-sensitive, matching MapToObject's member
            // matching.
            var result = new Dictionary<string, object?>(StringComparer.Ordinal);

            if (def.IsUnion)
            {
                // Union: UInt32 Selector + 该 case 的值
                uint selector = br.ReadUInt32();
                // Selector 0 means no field is set, and the result is an empty dictionary without
                // a status entry.
                if (selector == 0)
                {
                    // 空 union
                    return result;
                }
                // Selectors are 1-based: with three fields, selector 2 reads Fields[1], and
                // selector 4 gives idx 3, which is out of range and is reported under the status
                // key.
                int idx = (int)selector - 1;
                if (idx < 0 || idx >= def.Fields.Count)
                {
                    result[StatusKey] = $"Union selector {selector} out of range (fields={def.Fields.Count})";
                    return result;
                }
                var sel = def.Fields[idx];
                // Unlike the structure path, a read failure here is not caught and propagates out
                // of DecodeBody.
                result[sel.Name] = ReadField(br, sel);
                return result;
            }

            // Structure / StructureWithOptionalFields / StructureWithSubtypedValues
            uint mask = 0;
            // Without optional fields the mask stays 0, but no field is optional in that case, so
            // the mask is never consulted.
            if (def.HasOptionalFields)
                mask = br.ReadUInt32();

            // Counts optional fields seen so far. With fields A (required), B and C (optional) and
            // mask 0b10, B tests bit 0 and is skipped, while C tests bit 1 and is read.
            int optIdx = 0;
            for (int i = 0; i < def.Fields.Count; i++)
            {
                var f = def.Fields[i];
                if (f.IsOptional)
                {
                    // Absent optional fields get no dictionary key at all, so a missing key means
                    // "not present" rather than null.
                    bool present = (mask & (1u << optIdx)) != 0;
                    optIdx++;
                    if (!present) continue;
                }

                try
                {
                    result[f.Name] = ReadField(br, f);
                }
                catch (Exception ex)
                {
                    // After a failed field the stream position is unknown, so decoding stops and
                    // returns the fields read so far with a status message.
                    result[StatusKey] = "Field '" + f.Name + "' decode failed: " + ex.Message;
                    return result;
                }
            }
            return result;
        }

        private object? ReadField(System.IO.BinaryReader br, StructField f)
        {
            // 数组：Int32 length 前缀
            if (f.ValueRank >= 1 || f.ValueRank == 0)
            {
                // A negative length is the encoding for a null array and returns null, which is
                // different from an empty array.
                int len = br.ReadInt32();
                if (len < 0) return null;
                // Two or more dimensions: len counts the dimensions, and the elements of all of them
                // follow without a length of their own (none when a dimension is 0 or less); they are
                // returned flat.
                if (f.ValueRank >= 2)
                {
                    EnsureAvailable(br, len);
                    int total = 1;
                    for (int d = 0; d < len; d++) { int dim = br.ReadInt32(); total = dim <= 0 ? 0 : checked(total * dim); }
                    len = total;
                }
                // This checks the element count against the bytes remaining, which rejects a huge
                // count before the array is allocated.
                EnsureAvailable(br, len);
                var arr = new object?[len];
                for (int i = 0; i < len; i++)
                    arr[i] = ReadScalar(br, f.DataType, f);
                return arr;
            }

            // 标量
            return ReadScalar(br, f.DataType, f);
        }

        private object? ReadScalar(System.IO.BinaryReader br, string dataTypeId, StructField f)
        {
            // 内置类型按编码规则读
            var builtIn = MapDataTypeIdToBuiltin(dataTypeId);
            // Builtin types are resolved by id alone, without any server round trip.
            if (builtIn != null) return ReadBuiltin(br, builtIn.Value);

            // 自定义类型 → 递归
            var nested = LoadDefinition(dataTypeId);
            // Nested structures are read inline from the same reader, so the stream position
            // carries on into the outer structure's next field.
            if (nested != null)
            {
                // A nested failure leaves the position unknown, so it fails the outer field as well.
                var fields = ReadStruct(br, nested);
                if (fields.TryGetValue(StatusKey, out var failure)) throw new System.IO.InvalidDataException(failure as string);
                return fields;
            }

            // 兜底：Int32 数字
            return br.ReadInt32();
        }

        // ---------- 编码规则实现 ----------

        private object? ReadBuiltin(System.IO.BinaryReader br, BuiltinType t)
        {
            switch (t)
            {
                // Any non-zero byte counts as true.
                case BuiltinType.Boolean: return br.ReadByte() != 0;
                case BuiltinType.SByte: return br.ReadSByte();
                case BuiltinType.Byte: return br.ReadByte();
                case BuiltinType.Int16: return br.ReadInt16();
                case BuiltinType.UInt16: return br.ReadUInt16();
                case BuiltinType.Int32: return br.ReadInt32();
                case BuiltinType.UInt32: return br.ReadUInt32();
                case BuiltinType.Int64: return br.ReadInt64();
                case BuiltinType.UInt64: return br.ReadUInt64();
                case BuiltinType.Float: return br.ReadSingle();
                case BuiltinType.Double: return br.ReadDouble();
                case BuiltinType.String: return ReadUaString(br);
                case BuiltinType.DateTime: return ReadUaDateTime(br);
                case BuiltinType.Guid: return ReadUaGuid(br);
                case BuiltinType.ByteString: return ReadUaByteString(br);
                case BuiltinType.XmlElement: return ReadUaString(br);
                case BuiltinType.NodeId: return ReadUaNodeId(br);
                case BuiltinType.ExpandedNodeId: return ReadUaExpandedNodeId(br);
                // Returned as the raw 32-bit code, not cast to the StatusCode enum.
                case BuiltinType.StatusCode: return br.ReadUInt32();
                case BuiltinType.QualifiedName: return ReadUaQualifiedName(br);
                case BuiltinType.LocalizedText: return ReadUaLocalizedText(br);
                case BuiltinType.ExtensionObject: return ReadUaExtensionObject(br);
                case BuiltinType.Null: return null;
                // Types without a case here, such as the DataValue, Variant and DiagnosticInfo
                // values MapDataTypeIdToBuiltin can return, throw. Inside ReadStruct's field loop
                // that becomes a status entry.
                default:
                    throw new NotImplementedException($"BuiltinType {t} 暂未在 StructDecoder 实现");
            }
        }

        private static string ReadUaString(System.IO.BinaryReader br)
        {
            int len = br.ReadInt32();
            // Zero is handled before reading any bytes, so an empty string never touches the
            // stream beyond its length prefix.
            if (len < 0) return null;           // OPC UA: length -1 means null
            if (len == 0) return string.Empty;
            EnsureAvailable(br, len);
            var bytes = br.ReadBytes(len);
            // The bytes are decoded as UTF-8.
            return Encoding.UTF8.GetString(bytes);
        }

        private static void EnsureAvailable(System.IO.BinaryReader br, int len)
        {
            var s = br.BaseStream;
            // The check is skipped for non-seekable streams; in that case a short stream shows up
            // later as a short read or an end-of-stream exception.
            if (s.CanSeek && len > s.Length - s.Position)
                throw new System.IO.InvalidDataException($"Length {len} exceeds remaining {s.Length - s.Position} bytes");
        }

        private static byte[] ReadUaByteString(System.IO.BinaryReader br)
        {
            int len = br.ReadInt32();
            if (len < 0) return null;
            EnsureAvailable(br, len);
            return br.ReadBytes(len);
        }

        private static DateTime ReadUaDateTime(System.IO.BinaryReader br)
        {
            // OPC UA DateTime: 64-bit FILETIME in UTC (100ns ticks since 1601)
            long ft = br.ReadInt64();
            // Zero maps to MinValue. A tick count outside DateTime's range makes FromFileTimeUtc
            // throw, and that also maps to MinValue, so a bad timestamp never aborts the decode.
            if (ft == 0) return DateTime.MinValue;
            try { return DateTime.FromFileTimeUtc(ft); }
            catch { return DateTime.MinValue; }
        }

        private static Guid ReadUaGuid(System.IO.BinaryReader br)
        {
            // OPC UA Guid 布局（mixed endian）：
            //   Data1: UInt32 LE
            //   Data2: UInt16 LE
            //   Data3: UInt16 LE
            //   Data4: 8 bytes, big-endian order
            // .NET 的 Guid(byte[]) 构造使用相同的布局，直接读 16 字节即可。
            return new Guid(br.ReadBytes(16));
        }

        private static object ReadUaNodeId(System.IO.BinaryReader br)
        {
            // OPC UA NodeId encoding byte: 低 4 位为编码类型 (0..5)
            byte byte0 = br.ReadByte();
            // The high bits of the first byte are masked off, so only the low nibble selects the
            // layout, and values 6 to 15 are rejected.
            byte kind = (byte)(byte0 & 0x0F);

            switch (kind)
            {
                // The two-byte form always means namespace 0, so it renders as "i=" plus the byte,
                // for example "i=85".
                case 0: // Two byte: NsIdx=0, Identifier=UInt8
                    {
                        byte id = br.ReadByte();
                        return $"i={id}";
                    }
                case 1: // Four byte: NsIdx + Id (UInt16)
                    {
                        byte ns = br.ReadByte();
                        ushort id = br.ReadUInt16();
                        // Namespace 0 is left out of the text form, so ns 0 and id 85 give "i=85",
                        // while ns 2 and id 5 give "ns=2;i=5".
                        return ns == 0 ? $"i={id}" : $"ns={ns};i={id}";
                    }
                case 2: // Numeric: NsIdx (UInt16) + Id (UInt32)
                    {
                        ushort ns = br.ReadUInt16();
                        uint id = br.ReadUInt32();
                        return ns == 0 ? $"i={id}" : $"ns={ns};i={id}";
                    }
                case 3: // String: NsIdx (UInt16) + String (Int32 len + bytes)
                    {
                        ushort ns = br.ReadUInt16();
                        // A null string identifier is rendered as empty, for example "s=" or
                        // "ns=3;s=".
                        string s = ReadUaString(br) ?? "";
                        return ns == 0 ? $"s={s}" : $"ns={ns};s={s}";
                    }
                case 4: // Guid: NsIdx (UInt16) + Guid (16 bytes)
                    {
                        ushort ns = br.ReadUInt16();
                        var g = ReadUaGuid(br);
                        return ns == 0 ? $"g={g}" : $"ns={ns};g={g}";
                    }
                case 5: // Opaque: NsIdx (UInt16) + ByteString
                    {
                        ushort ns = br.ReadUInt16();
                        var bs = ReadUaByteString(br);
                        // Opaque identifiers are rendered as Base64 after "b="; a null byte string
                        // gives an empty identifier.
                        string base64 = bs == null ? "" : Convert.ToBase64String(bs);
                        return ns == 0 ? $"b={base64}" : $"ns={ns};b={base64}";
                    }
                default:
                    throw new System.IO.InvalidDataException($"NodeId encoding 0x{byte0:X2} 不识别");
            }
        }

        private static object ReadUaExpandedNodeId(System.IO.BinaryReader br)
        {
            byte byte0 = br.ReadByte();

            // The two flag bits sit above the layout nibble, so 0x81 means four-byte layout plus a
            // namespace URI.
            bool hasNsUri = (byte0 & 0x80) != 0; // bit 7
            bool hasSvrIdx = (byte0 & 0x40) != 0; // bit 6
            byte kind = (byte)(byte0 & 0x0F);

            string innerNodeId;
            switch (kind)
            {
                case 0:
                    innerNodeId = $"i={br.ReadByte()}"; break;
                case 1:
                    {
                        byte ns = br.ReadByte(); ushort id = br.ReadUInt16();
                        innerNodeId = ns == 0 ? $"i={id}" : $"ns={ns};i={id}";
                        break;
                    }
                case 2:
                    {
                        ushort ns = br.ReadUInt16(); uint id = br.ReadUInt32();
                        innerNodeId = ns == 0 ? $"i={id}" : $"ns={ns};i={id}"; break;
                    }
                case 3:
                    {
                        ushort ns = br.ReadUInt16(); string s = ReadUaString(br) ?? "";
                        innerNodeId = ns == 0 ? $"s={s}" : $"ns={ns};s={s}"; break;
                    }
                case 4:
                    {
                        ushort ns = br.ReadUInt16(); var g = ReadUaGuid(br);
                        innerNodeId = ns == 0 ? $"g={g}" : $"ns={ns};g={g}"; break;
                    }
                case 5:
                    {
                        ushort ns = br.ReadUInt16(); var bs = ReadUaByteString(br);
                        string base64 = bs == null ? "" : Convert.ToBase64String(bs);
                        innerNodeId = ns == 0 ? $"b={base64}" : $"ns={ns};b={base64}"; break;
                    }
                default:
                    throw new System.IO.InvalidDataException($"ExpandedNodeId encoding 0x{byte0:X2} 不识别");
            }

            string nsUri = null;   // String;  only present when hasNsUri set
            uint? svrIdx = null;   // UInt32    only present when hasSvrIdx set

            // The URI and the server index follow the inner identifier and are read in that order,
            // so swapping these two reads would misalign the stream.
            if (hasNsUri) nsUri = ReadUaString(br);
            if (hasSvrIdx) svrIdx = br.ReadUInt32();

            // Text form: "nsu=<uri>;svr=<idx>;i=<val>"
            if (nsUri == null && svrIdx == null) return innerNodeId;

            var sb = new System.Text.StringBuilder();
            // A present but empty URI is not written, so a result can come back unchanged as the
            // inner id even though a URI was encoded.
            if (!string.IsNullOrEmpty(nsUri)) sb.Append("nsu=").Append(nsUri).Append(';');
            if (svrIdx.HasValue) sb.Append("svr=").Append(svrIdx.Value).Append(';');
            sb.Append(innerNodeId);
            return sb.ToString();
        }

        private static QualifiedName ReadUaQualifiedName(System.IO.BinaryReader br)
        {
            ushort ns = br.ReadUInt16();
            // The name may be null when the encoded length is negative.
            string name = ReadUaString(br);
            return new QualifiedName(ns, name);
        }

        private static LocalizedText ReadUaLocalizedText(System.IO.BinaryReader br)
        {
            byte encoding = br.ReadByte();
            // Bit 0 flags the locale and bit 1 flags the text; 0x03 reads both strings in that
            // order, and 0x00 reads neither.
            bool hasLocale = (encoding & 0x01) != 0;
            bool hasText = (encoding & 0x02) != 0;

            string locale = hasLocale ? ReadUaString(br) : null; // String
            string text = hasText ? ReadUaString(br) : null; // String

            return new LocalizedText(locale, text);
        }

        private static object ReadUaExtensionObject(System.IO.BinaryReader br)
        {
            // OPC UA ExtensionObject encoding:
            //   NodeId   TypeId
            //   Byte     encoding    (0 = no body, 1 = ByteString body, 2 = XmlElement body)
            //   body     ByteString / XmlElement depending on encoding

            object typeId = ReadUaNodeId(br); // nested NodeId reader

            // The body itself is not decoded here; it is returned raw next to its type id so that
            // a caller can pass it to DecodeBody.
            byte encoding = br.ReadByte();
            switch (encoding)
            {
                case 0: // No body
                    return new Dictionary<string, object>
                    {
                        [TypeIdKey] = typeId,
                    };
                case 1: // Binary
                    // A negative length makes the stored body null.
                    var body = ReadUaByteString(br);
                    // 把 body 连同 TypeId 返回，让后续的 decoder 调用去查 DataTypeDefinition
                    return new Dictionary<string, object>
                    {
                        [TypeIdKey] = typeId,
                        ["_bodyBytes"] = body,
                    };
                case 2: // XML (rare)
                    string xml = ReadUaString(br);
                    return new Dictionary<string, object>
                    {
                        [TypeIdKey] = typeId,
                        ["_bodyXml"] = xml,
                    };
                default:
                    throw new System.IO.InvalidDataException($"ExtensionObject encoding 0x{encoding:X2} 不识别");
            }
        }

        // --- 映射与组装 ---

        /// <summary>把 DataType NodeId ("i=1" / "ns=n;s=xxx" 等) 映射到内置类型。
        /// 只处理 namespace 0、numeric ID 的 built-in 类型；
        /// 其他情况返回 null，让调用方走自定义 structure 的递归解码。
        /// </summary>
        private static BuiltinType? MapDataTypeIdToBuiltin(string dataTypeId)
        {
            // Only numeric ids in namespace 0 map to builtins. For example "ns=0;i=6" gives Int32,
            // while "ns=2;i=6" and "s=Foo" give null.
            if (string.IsNullOrEmpty(dataTypeId)) return null;
            string s = dataTypeId;

            // 剥掉 namespace 前缀，只保留 namespace 0 的情况
            if (dataTypeId.StartsWith("ns=", StringComparison.Ordinal))
            {
                // An "ns=" prefix without a ';' separator cannot be split, so it is treated as not
                // builtin.
                int sep = dataTypeId.IndexOf(';');
                if (sep < 0) return null;
                var ns = dataTypeId.Substring(3, sep - 3);
                // The namespace text is compared literally, so "ns=00;i=6" also returns null.
                if (ns != "0") return null;   // 非 builtin namespace → 自定义类型
                s = dataTypeId.Substring(sep + 1);
            }

            if (!s.StartsWith("i=", StringComparison.Ordinal)) return null;

            // Ids that fail to parse as Int32 (empty or non-numeric) return null rather than
            // throwing.
            if (!int.TryParse(s.Substring(2), out int idNum)) return null;

            // OPC UA namespace 0 DataType NodeId → BuiltinType
            switch (idNum)
            {
                case 1: return BuiltinType.Boolean;      // Boolean
                case 2: return BuiltinType.SByte;        // SByte
                case 3: return BuiltinType.Byte;         // Byte
                case 4: return BuiltinType.Int16;        // Int16
                case 5: return BuiltinType.UInt16;       // UInt16
                case 6: return BuiltinType.Int32;        // Int32
                case 7: return BuiltinType.UInt32;       // UInt32
                case 8: return BuiltinType.Int64;        // Int64
                case 9: return BuiltinType.UInt64;       // UInt64
                case 10: return BuiltinType.Float;       // Float
                case 11: return BuiltinType.Double;      // Double
                case 12: return BuiltinType.String;      // String
                case 13: return BuiltinType.DateTime;    // DateTime
                case 14: return BuiltinType.Guid;        // Guid
                case 15: return BuiltinType.ByteString;  // ByteString
                case 16: return BuiltinType.XmlElement;  // XmlElement
                case 17: return BuiltinType.NodeId;       // NodeId
                case 18: return BuiltinType.ExpandedNodeId;// ExpandedNodeId
                case 19: return BuiltinType.StatusCode;  // StatusCode
                case 20: return BuiltinType.QualifiedName;// QualifiedName
                case 21: return BuiltinType.LocalizedText;// LocalizedText
                case 22: return BuiltinType.ExtensionObject;// ExtensionObject
                case 23: return BuiltinType.DataValue;   // DataValue
                case 24: return BuiltinType.Variant;     // Variant
                case 25: return BuiltinType.DiagnosticInfo;// DiagnosticInfo
                case 26: return BuiltinType.Variant;     // Number (abstract: encoded as a Variant)
                case 27: return BuiltinType.Variant;     // Integer (abstract)
                case 28: return BuiltinType.Variant;     // UInteger (abstract)
                case 29: return BuiltinType.Int32;       // Enumeration
                case 50: return BuiltinType.Double;      // Decimal
                default: return null; // 非 built-in → 自定义 structure
            }
        }
        /// <summary>
        /// 把 Dictionary&lt;string,object&gt; 按反射映射到 POCO。
        /// 字段/属性名和字典 key 大小写一致即可；类型不匹配的字段跳过。
        /// </summary>
        private static T? MapToObject<T>(Dictionary<string, object?> dict) where T : new()
        {
            // T needs a public parameterless constructor, and members not present in the
            // dictionary keep their default values.
            var obj = new T();
            var t = typeof(T);

            foreach (var kv in dict)
            {
                // Skips reserved entries such as the status and type-id keys, which are never
                // copied onto the object.
                if (kv.Key.StartsWith("_", StringComparison.Ordinal)) continue;

                // Lookup is case-sensitive and covers public members only; a writable property
                // takes precedence over a field of the same name.
                var prop = t.GetProperty(kv.Key);
                if (prop != null && prop.CanWrite)
                {
                    // A failed conversion or assignment is swallowed, so that member silently
                    // keeps its default.
                    try { prop.SetValue(obj, ConvertValue(kv.Value, prop.PropertyType)); }
                    catch { }
                    continue;
                }
                var field = t.GetField(kv.Key);
                if (field != null)
                {
                    try { field.SetValue(obj, ConvertValue(kv.Value, field.FieldType)); }
                    catch { }
                }
            }
            return obj;
        }

        private static object? ConvertValue(object? src, Type target)
        {
            if (src == null) return null;
            // Values already assignable, such as a string or a nested dictionary stored into an
            // object member, pass through unchanged.
            if (target.IsInstanceOfType(src)) return src;
            // The Convert calls throw on overflow or incompatible input, for example a UInt32 of
            // 3000000000 into an int; MapToObject swallows that exception.
            if (target == typeof(int)) return Convert.ToInt32(src);
            if (target == typeof(uint)) return Convert.ToUInt32(src);
            if (target == typeof(long)) return Convert.ToInt64(src);
            if (target == typeof(ulong)) return Convert.ToUInt64(src);
            if (target == typeof(short)) return Convert.ToInt16(src);
            if (target == typeof(ushort)) return Convert.ToUInt16(src);
            if (target == typeof(byte)) return Convert.ToByte(src);
            if (target == typeof(sbyte)) return Convert.ToSByte(src);
            if (target == typeof(float)) return Convert.ToSingle(src);
            if (target == typeof(double)) return Convert.ToDouble(src);
            if (target == typeof(bool)) return Convert.ToBoolean(src);
            if (target == typeof(string)) return Convert.ToString(src);
            // Anything unhandled is returned as is, and if it does not fit the member type,
            // SetValue throws and the member is skipped.
            return src; // object / DateTime / byte[] 等原样返回
        }
    }

    /// <summary>OPC UA QualifiedName —– (namespace, name)。</summary>
    public readonly struct QualifiedName : IEquatable<QualifiedName>
    {
        public ushort NamespaceIndex { get; }
        public string Name { get; }
        public QualifiedName(ushort ns, string name) { NamespaceIndex = ns; Name = name; }

        public override string ToString() => $"{NamespaceIndex}:{Name}";
        /// <summary>
        /// Name comparison is ordinal and case-sensitive; two null names are equal.
        /// </summary>
        public bool Equals(QualifiedName o) => NamespaceIndex == o.NamespaceIndex && string.Equals(Name, o.Name);
        public override bool Equals(object? obj) => obj is QualifiedName o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(NamespaceIndex, Name);

        /// <summary>
        /// Splits at the first colon only. "2:Temp" gives (2, "Temp") and "a:b:c" keeps the whole
        /// text with namespace 0, because "a" is not a number.
        /// </summary>
        public static QualifiedName Parse(string text)
        {
            // Null and empty input both give namespace 0 with a null name.
            if (string.IsNullOrEmpty(text)) return new QualifiedName(0, null);
            int idx = text.IndexOf(':');
            if (idx < 0) return new QualifiedName(0, text);
            if (ushort.TryParse(text.Substring(0, idx), out var ns))
                return new QualifiedName(ns, text.Substring(idx + 1));
            return new QualifiedName(0, text);
        }
    }

    /// <summary>OPC UA LocalizedText —— locale + text。</summary>
    public readonly struct LocalizedText : IEquatable<LocalizedText>
    {
        public string Locale { get; }
        public string Text { get; }
        public LocalizedText(string locale, string text) { Locale = locale; Text = text; }
        /// <summary>
        /// Without a locale, only the text is shown, with null rendered as empty; otherwise the
        /// locale appears in brackets before the text.
        /// </summary>
        public override string ToString()
            => string.IsNullOrEmpty(Locale) ? Text ?? "" : $"[{Locale}] {Text}";
        public bool Equals(LocalizedText o) => string.Equals(Locale, o.Locale) && string.Equals(Text, o.Text);
        public override bool Equals(object? obj) => obj is LocalizedText o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(Locale, Text);
    }
}
