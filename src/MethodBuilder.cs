/*
 * Builds and runs one OPC UA method call against a fixed object node and method node on a
 * GarlavexOpcUa client. Values are gathered through chained Arg calls, keyed by name or by
 * position. Invoke turns them into a Variant array, calls CallSafe, and wraps the status and
 * outputs in a MethodCallResult. LoadInputArgs is optional and must run before Invoke to have any
 * effect. It only learns how many inputs the server declares and creates placeholders named arg0,
 * arg1 and so on, which fixes the array length and makes those names usable with Arg.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenleVo
{
    /// <summary>
    /// 方法调用构造器: 通过 <c>ua.Method(objectId, methodId)</c> 链式拼装输入参数并触发
    /// <c>ua.Call()</c>. 大多数 OPC UA server 端 Method 节点都把输入参数布局封装在 InputArguments
    /// 属性里; 若不确定参数顺序, 调用 <see cref="LoadInputArgs"/> 让 SDK 自动读出来再用。
    /// </summary>
    public sealed class MethodBuilder
    {
        private readonly GarlavexOpcUa _ua;
        private readonly string _objectId;
        private readonly string _methodId;
        private bool _inputsLoaded;
        /// <summary>
        /// Placeholder input definitions filled by LoadInputArgs; when non-empty, its count alone
        /// decides how many arguments Invoke sends.
        /// </summary>
        private List<MethodArgument> _inputs = new();
        /// <summary>
        /// Values set by name; keys compare ordinally, so case matters, and setting the same name
        /// twice keeps the last value.
        /// </summary>
        private readonly Dictionary<string, object?> _valuesByName = new(StringComparer.Ordinal);
        /// <summary>
        /// Values set by position; a later Arg with the same index replaces the earlier value.
        /// </summary>
        private readonly Dictionary<int, object?> _valuesByIndex = new();

        /// <summary>初始化方法构造器。</summary>
        public MethodBuilder(GarlavexOpcUa ua, string objectId, string methodId)
        {
            _ua = ua ?? throw new ArgumentNullException(nameof(ua));
            if (string.IsNullOrEmpty(objectId)) throw new ArgumentNullException(nameof(objectId));
            if (string.IsNullOrEmpty(methodId)) throw new ArgumentNullException(nameof(methodId));
            _objectId = objectId;
            _methodId = methodId;
        }

        /// <summary>
        /// 从 server 端 Method 节点的 InputArguments 属性读出入参定义。
        /// 失败时返回 <c>this</c>, 不抛异常 — 调用方可继续按位置传 <c>Arg(int, object)</c>。
        /// </summary>
        public MethodBuilder LoadInputArgs()
        {
            try
            {
                // Browses the method node for Variable references; the InputArguments property is
                // matched by its bare browse name or by a namespace-prefixed form ending in
                // ':InputArguments'.
                var (browseStatus, browseRefs) = _ua.BrowseSafe(_methodId, NodeClass.Variable);
                if (browseStatus == StatusCode.Good)
                {
                    var inputRef = browseRefs?.FirstOrDefault(r =>
                        string.Equals(r?.BrowseName, "InputArguments", StringComparison.Ordinal)
                        || (r?.BrowseName?.EndsWith(":InputArguments", StringComparison.Ordinal) ?? false));
                    if (inputRef != null && !string.IsNullOrEmpty(inputRef.NodeId))
                    {
                        var (readStatus, dataValue) = _ua.ReadSafe(inputRef.NodeId!, AttributeId.Value);
                        if (readStatus == StatusCode.Good && dataValue != null)
                        {
                            // Marked loaded as soon as the value reads back Good, even if the
                            // array length later turns out to be zero.
                            _inputsLoaded = true;
                            // 不解析 ExtensionObject 的具体内容, 仅按数组长度生成占位参数;
                            // 按 index 传值依旧可用。
                            int count = 0;
                            // A null value or any exception from ArrayLength leaves the count at
                            // 0, so no placeholders are made.
                            try { count = dataValue.Value?.ArrayLength ?? 0; } catch { }
                            _inputs.Clear();    // 再次加载时替换而非追加
                            if (count > 0)
                            {
                                // Example: an InputArguments array of length 3 yields arg0, arg1
                                // and arg2, so Arg("arg1", x) and Arg(1, x) both fill slot 1.
                                for (int i = 0; i < count; i++)
                                    _inputs.Add(new MethodArgument
                                    {
                                        Name = $"arg{i}",
                                        Description = null,
                                        DataType = null,
                                        BuiltInType = BuiltinType.Null,
                                        ValueRank = -1,
                                    });
                            }
                            // Only the length is kept, so the DataValue is released here.
                            try { dataValue.Dispose(); } catch { }
                        }
                    }
                }
            }
            catch { /* swallow — caller can still set args by index */ }
            // A failure in the browse or the read falls through to here, and the builder is still
            // returned so chaining continues.
            return this;
        }

        /// <summary>按参数名称设置入参值。</summary>
        public MethodBuilder Arg(string name, object value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
            _valuesByName[name] = value;
            return this;
        }

        /// <summary>按参数位置设置入参值。</summary>
        public MethodBuilder Arg(int index, object value)
        {
            if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
            _valuesByIndex[index] = value;
            return this;
        }

        /// <summary>把所有参数打包成 <see cref="Variant"/> 数组并调用 <c>ua.Call()</c>。</summary>
        public MethodCallResult Invoke()
        {
            // 输入参数数量: 优先用 InputArgs 定义长度; 没拉到则看 by-index 最大 + 1; 都没有就空列表
            int n;
            // With loaded definitions the server's count is used, and any by-index values at or
            // beyond it are never sent.
            if (_inputs.Count > 0) n = _inputs.Count;
            else
            {
                int maxIdx = -1;
                foreach (var k in _valuesByIndex.Keys)
                    if (k > maxIdx) maxIdx = k;
                // Without definitions the length covers both the highest index set and the number
                // of named values; example: indexes {0, 2} plus one name give max(3, 1) = 3.
                n = Math.Max(maxIdx + 1, _valuesByName.Count);
            }

            var args = new Variant[n];
            try
            {
                // 优先按 InputArgs 名称填; 之后按 by-index; 最后按 by-name 顺序填剩余
                for (int i = 0; i < n; i++)
                {
                    object? raw = null;
                    var argName = i < _inputs.Count ? _inputs[i]?.Name : null;
                    // Per slot, a name matching the placeholder wins, then an index value, then
                    // the i-th named value in dictionary enumeration order. In the example above,
                    // slot 0 takes index 0. Slot 1 has no index value, and 1 is not below the
                    // single name count, so it stays null. Slot 2 takes index 2.
                    if (!string.IsNullOrEmpty(argName) && _valuesByName.TryGetValue(argName!, out var v)) raw = v;
                    else if (_valuesByIndex.TryGetValue(i, out var vi)) raw = vi;
                    else if (_valuesByName.Count > 0 && i < _valuesByName.Count)
                        raw = _valuesByName.ElementAt(i).Value;             // 没 InputArgs 时按 dictionary 顺序兜底

                    // A null slot becomes an empty Variant rather than a null array entry.
                    args[i] = ToVariant(raw);
                }

                // The status and outputs returned by CallSafe are passed through unchanged in the
                // result.
                var (status, outputs) = _ua.CallSafe(_objectId, _methodId, args);
                return new MethodCallResult { Status = status, Outputs = outputs };
            }
            finally
            {
                // 调用后释放每个由本类创建的 Variant; 调用方自带的 Variant 归调用方
                foreach (var v in args)
                {
                    // A Variant found among the caller's values was handed through as-is by
                    // ToVariant, so it is left to the caller. Everything else, including empty
                    // Variants for null slots, was created here and is disposed even when the call
                    // throws.
                    if (v != null && !_valuesByIndex.ContainsValue(v) && !_valuesByName.ContainsValue(v))
                    {
                        try { v.Dispose(); } catch { }
                    }
                }
            }
        }

        /// <summary>已识别到的输入参数定义集合; 未调用 <see cref="LoadInputArgs"/> 时为空。</summary>
        public IReadOnlyList<MethodArgument> InputArgs => _inputs;

        /// <summary>输入参数定义是否已从服务器加载成功。</summary>
        public bool InputArgsLoaded => _inputsLoaded;

        /// <summary>把任意 .NET 对象封装成 SDK <see cref="Variant"/>; 支持基本数值/字符串/数组类型。</summary>
        private static Variant ToVariant(object? value)
        {
            // Returning the caller's own Variant object is what lets Invoke's cleanup recognise it
            // and skip it.
            if (value is Variant v) return v;       // 调用方已自带 Variant
            var r = new Variant();
            if (value is null) return r;              // 留空 → server 端默认

            switch (value)
            {
                case bool b:            r.Boolean  = b;   break;
                // sbyte is stored in Int16 and ushort in Int32, each a wider signed field that
                // holds the whole source range.
                case sbyte sb:           r.Int16    = sb;  break;
                case byte by:            r.Byte     = by;  break;
                case short s16:          r.Int16    = s16; break;
                case ushort u16:         r.Int32    = u16; break;
                case int i32:            r.Int32    = i32; break;
                case uint u32:           r.UInt32   = u32; break;
                case long i64:           r.Int64    = i64; break;
                case ulong u64:          r.UInt64   = u64; break;
                case float f:            r.Float    = f;   break;
                case double d:           r.Double   = d;   break;
                case string s:           r.String   = s;   break;
                case DateTime dt:        r.DateTime = dt;  break;
                // Only these six element types have typed array setters; any other array falls to
                // the default branch.
                case bool[]   ba:        r.SetBooleanArray(ba); break;
                case int[]    ia:        r.SetInt32Array(ia);   break;
                case uint[]   ua:        r.SetUInt32Array(ua);  break;
                case long[]   la:        r.SetInt64Array(la);   break;
                case float[]  fa:        r.SetFloatArray(fa);   break;
                case double[] da:        r.SetDoubleArray(da);  break;
                case string[] sa:        r.SetStringArray(sa);  break;
                default:
                    // 兜底: 转 ToString — 服务器侧大多数类型都能从字符串解析
                    r.String = value.ToString();
                    break;
            }
            return r;
        }
    }

    /// <summary>单个 Method 入参的元数据 (名称/类型/rank)。</summary>
    public sealed class MethodArgument
    {
        /// <summary>入参名。</summary>
        public string? Name { get; init; }
        /// <summary>入参描述。</summary>
        public string? Description { get; init; }
        /// <summary>入参 DataType (字符串化的形式, 如 "Int32" / "String")。</summary>
        public string? DataType { get; init; }
        /// <summary>入参对应的 BuiltinType。</summary>
        public BuiltinType BuiltInType { get; init; }
        /// <summary>参数值秩; 0 标量, 1 向量, ≥2 多维数组, -1 not specified。</summary>
        public int ValueRank { get; init; }
        /// <summary>返回可读文本，便于调试和日志输出。</summary>
        public override string ToString() => $"{Name} : {DataType ?? BuiltInType.ToString()} (rank={ValueRank})";
    }

    /// <summary>Method 调用结果: SDK 侧调用状态 + server 返回的输出参数数组。</summary>
    public sealed class MethodCallResult
    {
        /// <summary>SDK 这一次调用的状态; 通讯/编码层面的失败才会非 Good。</summary>
        public StatusCode Status { get; init; }
        /// <summary>server 端返回的输出参数数组; Status != Good 时可能为 null。</summary>
        public IReadOnlyList<Variant>? Outputs { get; init; }

        /// <summary>所有 SDK 层面的操作都成功时为 true。</summary>
        public bool IsGood => Status == StatusCode.Good;
    }
}
