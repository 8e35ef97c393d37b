/*
 * Holds a namespace index, a kind tag and a boxed identifier whose runtime type pairs with the
 * kind: uint, string, Guid or byte[]. The From* factories keep that pairing and replace a null
 * string or byte array with an empty one. ToString writes the "ns=N;x=value" text, TryParse reads
 * the same text back, and Parse adds an exception on failure. Well supplies fixed namespace-0
 * numeric ids built through FromNumeric.
 */
using System;
using System.Globalization;

namespace FenleVo
{
    /// <summary>
    /// OPC UA NodeId — 标识地址空间里一个节点.
    /// 标准定义在 OPC UA Part 4 §7.2. 结构 = NamespaceIndex(uint16) + IdType + Identifier.
    /// 这是 #1 易错类型: 字符串解析/标准格式化必须和 UaExpert/Siemens SCADA 对得上.
    /// 
    /// 使用场景:
    ///   Read(nodeId, AttributeId.Value)
    ///   Write(nodeId, value)
    ///   字符串形式如 "ns=3;i=1001", "i=2256" 即 ServerStatus 等.
    /// </summary>
    public readonly record struct OpcUaNodeId
    {
        /// <summary>命名空间索引. UInt16 数字命名空间, 例如 0 = OPC UA 标准命名空间, 1 = 服务器自定义命名空间.</summary>
        public ushort NamespaceIndex { get; init; }
        /// <summary>节点种类, 决定 <see cref="Identifier"/> 的具体类型. 例如 <see cref="NodeIdType.Numeric"/> 则 Identifier 是 uint.</summary>
        public NodeIdType IdType { get; init; }
        /// <summary>实际标识符, 类型由 <see cref="IdType"/> 恒等决定.</summary>
        public object? Identifier { get; init; }

        /// <summary>表示"空"的节点, 等价 NULL, NamespaceIndex=0 + Numeric=0. 用作初始化/检查空节点.</summary>
        public static OpcUaNodeId Null => new OpcUaNodeId { NamespaceIndex = 0, IdType = NodeIdType.Numeric, Identifier = 0u };

        /// <summary>是否为 NULL 节点 (Identifier 为 null, Numeric namespace=0 id=0 或 String/Guid/Opaque 空值)</summary>
        public bool IsNull => Identifier == null || IdType switch {
            NodeIdType.Numeric => Identifier is uint u && u == 0 && NamespaceIndex == 0,
            NodeIdType.String => string.IsNullOrEmpty(Identifier as string),
            NodeIdType.Guid => Identifier is Guid g && g == Guid.Empty,
            NodeIdType.Opaque => Identifier is byte[] b && b.Length == 0,
            _ => true,
        };

        /// <summary>构造数字节点. ns=命名空间索引, id=命名空间内唯一 uint.</summary>
        public static OpcUaNodeId FromNumeric(ushort ns, uint id)
            => new OpcUaNodeId { NamespaceIndex = ns, IdType = NodeIdType.Numeric, Identifier = id };
        /// <summary>构造字符串节点. 例如 "ns=2;s=Channel1.Device1.Tag1"</summary>
        public static OpcUaNodeId FromString(ushort ns, string id)
            => new OpcUaNodeId { NamespaceIndex = ns, IdType = NodeIdType.String, Identifier = id ?? string.Empty };
        /// <summary>构造 GUID 节点</summary>
        public static OpcUaNodeId FromGuid(ushort ns, Guid id)
            => new OpcUaNodeId { NamespaceIndex = ns, IdType = NodeIdType.Guid, Identifier = id };
        /// <summary>构造 Opaque (BYTE[]) 节点</summary>
        public static OpcUaNodeId FromOpaque(ushort ns, byte[] id)
            => new OpcUaNodeId { NamespaceIndex = ns, IdType = NodeIdType.Opaque, Identifier = id ?? Array.Empty<byte>() };

        /// <summary>把 NodeId 序列化为标准 OPC UA 规范格式字符串, 例如 "ns=2;i=1001" 或 "i=2256".</summary>
        public override string ToString()
        {
            // OPC UA 标准格式: ns=N;i=ID  或  ns=N;s=str  或  ns=N;g=GUID  或  ns=N;b=Base64
            // ns=0 时省略 "ns=0;" 前缀, 这是 Siemens SCADA/UaExpert 通用的显示格式
            var sb = new System.Text.StringBuilder(32);
            // The prefix appears only for non-zero namespaces. For example, FromNumeric(0,2256)
            // writes "i=2256" and FromNumeric(3,1001) writes "ns=3;i=1001", and TryParse treats a
            // missing prefix as namespace 0.
            if (NamespaceIndex != 0) sb.Append("ns=").Append(NamespaceIndex).Append(';');
            switch (IdType) {
                // An identifier whose runtime type does not match the kind is not rejected. It
                // prints as the fallback value instead, for example "i=0" for a Numeric id holding
                // something other than a uint.
                case NodeIdType.Numeric: sb.Append("i=").Append(Identifier is uint u ? u : 0); break;
                case NodeIdType.String:  sb.Append("s=").Append(Identifier as string ?? string.Empty); break;
                // Format "D" gives the hyphenated form without braces. TryParse accepts both that
                // form and the braced form.
                case NodeIdType.Guid:    sb.Append("g=").Append((Identifier is Guid g ? g : Guid.Empty).ToString("D")); break;
                // Opaque bytes are written as standard Base64, which TryParse decodes with
                // Convert.FromBase64String.
                case NodeIdType.Opaque:  sb.Append("b=").Append(Convert.ToBase64String(Identifier as byte[] ?? Array.Empty<byte>())); break;
            }
            return sb.ToString();
        }

        /// <summary>把 OPC UA 规范格式字符串解析为 NodeId, 非法格式 → <see cref="FormatException"/></summary>
        public static OpcUaNodeId Parse(string s)
        {
            // Wraps TryParse and turns its false result into a FormatException that quotes the
            // input.
            if (!TryParse(s, out var id)) throw new FormatException($"Invalid NodeId string: '{s}'");
            return id;
        }

        /// <summary>尝试解析, 失败返回 false. 大小写/空白容错.</summary>
        public static bool TryParse(string? s, out OpcUaNodeId id)
        {
            // id is set to Null first, so every false return leaves the Null id behind. Unlike
            // NumericRange, blank input counts as a failure here.
            id = Null;
            if (string.IsNullOrWhiteSpace(s)) return false;
            ushort ns = 0;
            var t = s.Trim();
            // 开头可能有 "ns=N;" 前缀
            if (t.StartsWith("ns=", StringComparison.OrdinalIgnoreCase)) {
                // The first semicolon ends the namespace part. A position of 3 or less rejects
                // "ns=;" with no digits, and -1 rejects a missing semicolon. The digits must fit
                // in a ushort, so "ns=70000;i=1" fails.
                int semi = t.IndexOf(';');
                if (semi <= 3) return false;
                var nsStr = t.AsSpan(3, semi - 3);
                if (!ushort.TryParse(nsStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out ns)) return false;
                // Because only the first semicolon is consumed, a string identifier may contain
                // more semicolons. For example, "ns=2;s=a;b" gives the identifier "a;b".
                t = t.Substring(semi + 1);
            }
            // The rest must be exactly one letter followed by '='. Only the ends of the input were
            // trimmed, so "ns=2; i=1" fails because its second character is 'i', not '='.
            if (t.Length < 2 || t[1] != '=') return false;
            // The kind letter is compared case-insensitively, like the "ns=" prefix. The text
            // after '=' is used as it stands.
            char type = char.ToLowerInvariant(t[0]);
            var rest = t.Substring(2);
            switch (type) {
                case 'i':
                    if (!uint.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out var u)) return false;
                    id = FromNumeric(ns, u); return true;
                case 's':
                    // The string identifier is kept verbatim, including spaces, '=' and ';'. "s="
                    // alone gives an empty identifier, which IsNull reports as null.
                    id = FromString(ns, rest); return true;
                case 'g':
                    var gStr = rest;
                    // Strips one pair of surrounding braces before handing the text to
                    // Guid.TryParse.
                    if (gStr.Length >= 2 && gStr[0] == '{' && gStr[gStr.Length-1] == '}')
                        gStr = gStr.Substring(1, gStr.Length-2);
                    if (!Guid.TryParse(gStr, out var g)) return false;
                    id = FromGuid(ns, g); return true;
                case 'b':
                    // FromBase64String throws FormatException on malformed input, and this maps it
                    // to false. An empty "b=" decodes to a zero-length array, which IsNull reports
                    // as null.
                    try { id = FromOpaque(ns, Convert.FromBase64String(rest)); return true; }
                    catch (FormatException) { return false; }
            }
            // An unrecognised kind letter, such as "x=1", falls out of the switch and fails.
            return false;
        }

        /// <summary>常用 OPC UA 标准节点快捷访问(ns=0)</summary>
        public static class Well
        {
            /// <summary>RootFolder 根目录 (ns=0 i=84)</summary>
            public static OpcUaNodeId RootFolder => FromNumeric(0, 84);          // 84 = RootFolder
            /// <summary>ObjectsFolder 顶层对象目录 (根目录下的 Objects 节点, ns=0 i=85)</summary>
            public static OpcUaNodeId ObjectsFolder => FromNumeric(0, 85);      // 85 = Objects
            /// <summary>TypesFolder 类型目录 (ns=0 i=86)</summary>
            public static OpcUaNodeId TypesFolder => FromNumeric(0, 86);        // 86 = Types
            /// <summary>ViewsFolder 视图目录 (ns=0 i=87)</summary>
            public static OpcUaNodeId ViewsFolder => FromNumeric(0, 87);
            /// <summary>Server 节点 (ObjectsFolder 下 i=2253)</summary>
            public static OpcUaNodeId Server => FromNumeric(0, 2253);          // 2253 = Server (Objects 下的服务端节点)
            /// <summary>ServerStatus 服务器状态节点 (Server 下 i=2256, 值类型 ServerStatusDataType)</summary>
            public static OpcUaNodeId ServerStatus => FromNumeric(0, 2256);
            /// <summary>CurrentTime 当前 UTC 时刻 (DateTime)</summary>
            public static OpcUaNodeId CurrentTime => FromNumeric(0, 2258);
            /// <summary>ServerState 服务状态枚举 (i=2259)</summary>
            public static OpcUaNodeId ServerState => FromNumeric(0, 2259);
            /// <summary>References 引用类型 (i=31)</summary>
            public static OpcUaNodeId References => FromNumeric(0, 31);
            /// <summary>HierarchicalReferences 分层引用类型 (i=33, ns=0) — 绝大多数引用类型都是它的子类 (HasChild/Organizes/Aggregates/HasComponent/HasProperty)</summary>
            public static OpcUaNodeId HierarchicalReferences => FromNumeric(0, 33);
            /// <summary>Organizes 引用类型 (i=35, ns=0) — "组织"关系的引用类型, 用来列出文件夹下的子节点.</summary>
            public static OpcUaNodeId Organizes => FromNumeric(0, 35);
            /// <summary>HasComponent 引用类型 (i=47, ns=0) — 类型定义的子 Object/Variable 关系.</summary>
            public static OpcUaNodeId HasComponent => FromNumeric(0, 47);
            /// <summary>HasProperty 引用类型 (i=46, ns=0) — 类型定义的子 Property 关系 (标量属性节点).</summary>
            public static OpcUaNodeId HasProperty => FromNumeric(0, 46);
            /// <summary>HasTypeDefinition 引用类型 (i=40, ns=0) — 节点到它的类型定义节点的引用 (例如一个 Object 指向它的 ObjectType).</summary>
            public static OpcUaNodeId HasTypeDefinition => FromNumeric(0, 40);
        }
    }
}
