/*
 * Extension methods on GarlavexOpcUa that read or write only part of an array value, selected by a
 * NumericRange. A whole range goes straight to the client's plain Read or Write. Otherwise a
 * native entry point is used, located once at type initialisation by trying candidate method names
 * on the FenleVo.DLL type through reflection. Arguments are matched to that method's parameters by
 * type and name, and the call is made reflectively. Its status and any returned value handle
 * become a StatusCode, a DataValue or an OpcUaException, and each outcome is also reported through
 * ua.Events, with failures of that reporting ignored.
 */
using System;
using System.Reflection;

namespace FenleVo
{
    /// <summary>
    /// 数组元素子范围 (IndexRange) 读/写: 当 Value 是数组类型时, OPC UA 标准 <see cref="NumericRange"/>
    /// 可以让 client 只读写其中一段, 避免拉回整个大数组。
    ///
    /// 本类按候选名通过反射查找 Stack 导出的 IndexRange 读写入口; 找不到时报错。
    /// </summary>
    public static class NumericRangeExtensions
    {
        /// <summary>
        /// Read entry points are tried in this order, and the first one that exists on the native
        /// type is used.
        /// </summary>
        private static readonly string[] s_readCandidates = new[]
        {
            "GarlavexUa_Session_ReadAttributeWithRange",
            "GarlavexUa_Session_ReadNodeWithRange",
            "GarlavexUa_Session_ReadNodeRange",
            "GarlavexUa_Session_ReadNodeIndexRange",
        };
        /// <summary>
        /// Write entry points are searched the same way, independently of the read list.
        /// </summary>
        private static readonly string[] s_writeCandidates = new[]
        {
            "GarlavexUa_Session_WriteAttributeWithRange",
            "GarlavexUa_Session_WriteNodeWithRange",
            "GarlavexUa_Session_WriteNodeRange",
            "GarlavexUa_Session_WriteNodeIndexRange",
        };

        /// <summary>
        /// Resolved once when the class is first used; null means no candidate exists, so every
        /// call with a partial range throws NotImplementedException.
        /// </summary>
        private static readonly MethodInfo? s_readMethod = FindFirst(s_readCandidates);
        private static readonly MethodInfo? s_writeMethod = FindFirst(s_writeCandidates);
        /// <summary>
        /// Set after the first missing-entry warning, so later calls still throw but no longer
        /// raise the event.
        /// </summary>
        private static bool s_warnedReadMissing;
        private static bool s_warnedWriteMissing;

        /// <summary>在已连接 <see cref="GarlavexOpcUa"/> 上按 IndexRange 读取节点数组内的一段。</summary>
        /// <param name="ua">已连接的客户端。</param>
        /// <param name="nodeId">数组节点的 NodeId。</param>
        /// <param name="range">IndexRange; <see cref="NumericRange.All"/> 时退化为整体读取。</param>
        /// <param name="attr">读取属性, 默认 <see cref="AttributeId.Value"/>。</param>
        public static DataValue ReadRange(this GarlavexOpcUa ua, string nodeId, NumericRange range,
                                          AttributeId attr = AttributeId.Value)
        {
            if (ua is null) throw new ArgumentNullException(nameof(ua));
            if (nodeId is null) throw new ArgumentNullException(nameof(nodeId));
            // A whole range needs no native range support, so the plain read is used even when the
            // entry point is missing.
            if (range.IsAll) return ua.Read(nodeId, attr);

            // The range travels to the native call in string form, and the same text appears in
            // event messages.
            var rangeStr = range.ToString();
            if (s_readMethod is null)
            {
                if (!s_warnedReadMissing)
                {
                    s_warnedReadMissing = true;
                    try { ua.Events.RaiseServerEvent(ua, OpcUaEventCategory.Read, OpcUaEventSeverity.Warn,
                        nodeId, "未找到 ReadAttributeWithRange 入口, NumericRange 子数组读不可用",
                        StatusCode.BadNotSupported); } catch { }
                }
                // 入口缺失 — 抛 NotImplementedException, 调用方可以
                // 先读整个数组再本地切片, 或者跳过 NumericRange 直接读。
                throw new NotImplementedException(
                    "未找到 GarlavexUa_Session_ReadAttributeWithRange(handle, node_id, attr, index_range, out DataValue*) 入口 — " +
                    "NumericRange 子数组读不可用.");
            }

            try
            {
                uint status;
                // BuildReadArgs reports which slots hold the by-reference status and value handle,
                // so they can be read back after the call.
                object?[]? args = BuildReadArgs(s_readMethod!, ua, nodeId, attr, rangeStr, out int statusIdx, out int outValueIdx);
                if (args is null) throw new NotImplementedException("Stack 函数 " + s_readMethod!.Name + " 签名无法识别, NumericRange 子数组读不可用.");

                nint handle = nint.Zero;
                // Reflection copies by-reference results back into the args array, which is why
                // statusIdx and outValueIdx are read from args afterwards.
                var ret = s_readMethod!.Invoke(null, args);
                // Two shapes are handled: a method that returns the value handle with the status
                // in an out parameter, or one that returns the status with the handle in an out
                // parameter.
                if (s_readMethod!.ReturnType == typeof(nint))
                {
                    handle = (nint)ret!;
                    // If the signature has no out uint, the status stays 0 and success rests on
                    // the handle alone.
                    status = statusIdx >= 0 ? ((args[statusIdx] as uint?) ?? 0) : 0;
                }
                else
                {
                    // Convert.ChangeType accepts any numeric return type whose value fits in a
                    // uint.
                    status = (uint)Convert.ChangeType(ret!, typeof(uint));
                    if (outValueIdx >= 0 && args[outValueIdx] is nint h) handle = h;
                }

                // Either a zero handle or a non-zero status counts as failure; a status of 0 is
                // treated as good.
                if (handle == nint.Zero || status != 0)
                {
                    var sc = (StatusCode)status;
                    try { ua.Events.RaiseServerEvent(ua, OpcUaEventCategory.Read, OpcUaEventSeverity.Warn,
                        nodeId, "ReadRange '" + rangeStr + "' failed", sc); } catch { }
                    throw new OpcUaException($"ReadRange '{nodeId}' [{rangeStr}] failed", sc);
                }
                try { ua.Events.RaiseServerEvent(ua, OpcUaEventCategory.Read, OpcUaEventSeverity.Debug,
                    nodeId, "read range " + rangeStr, StatusCode.Good); } catch { }
                // The handle is wrapped in a DataValue, which receives ownership of it when the
                // two-argument constructor exists.
                return CreateDataValue(handle);
            }
            catch (TargetInvocationException tie) when (tie.InnerException is not null)
            {
                // Unwraps the reflection wrapper so callers see the exception thrown by the native
                // binding itself.
                throw tie.InnerException;
            }
        }

        /// <summary>在已连接 <see cref="GarlavexOpcUa"/> 上按 IndexRange 写入节点数组内的一段。</summary>
        /// <param name="ua">已连接的客户端。</param>
        /// <param name="nodeId">数组节点的 NodeId。</param>
        /// <param name="range">IndexRange; <see cref="NumericRange.All"/> 时退化为整体写。</param>
        /// <param name="value">要写入的子范围数据, 必须与节点元素类型一致。</param>
        /// <param name="attr">写入属性, 默认 <see cref="AttributeId.Value"/>。</param>
        public static StatusCode WriteRange(this GarlavexOpcUa ua, string nodeId, NumericRange range, Variant value,
                                            AttributeId attr = AttributeId.Value)
        {
            if (ua is null) throw new ArgumentNullException(nameof(ua));
            if (nodeId is null) throw new ArgumentNullException(nameof(nodeId));
            if (value is null) throw new ArgumentNullException(nameof(value));
            // As with reads, a whole range uses the plain write and needs no native range entry
            // point.
            if (range.IsAll) return ua.Write(nodeId, value, attr);

            var rangeStr = range.ToString();
            if (s_writeMethod is null)
            {
                if (!s_warnedWriteMissing)
                {
                    s_warnedWriteMissing = true;
                    try { ua.Events.RaiseServerEvent(ua, OpcUaEventCategory.Write, OpcUaEventSeverity.Warn,
                        nodeId, "未找到 WriteAttributeWithRange 入口, NumericRange 子数组写不可用",
                        StatusCode.BadNotSupported); } catch { }
                }
                throw new NotImplementedException(
                    "未找到 GarlavexUa_Session_WriteAttributeWithRange(handle, node_id, attr, index_range, variant) 入口 — " +
                    "NumericRange 子数组写不可用.");
            }

            try
            {
                // 参数匹配: (handle, node_id, attr, index_range, variant, out_status) 之类
                object?[]? args = BuildWriteArgs(s_writeMethod!, ua, nodeId, attr, rangeStr, value);
                // A null result means some parameter could not be matched by type and name.
                if (args is null) throw new NotImplementedException("Stack 函数 " + s_writeMethod!.Name + " 签名无法识别, NumericRange 子数组写不可用.");

                var ret = s_writeMethod!.Invoke(null, args);
                // The return value is the status; there is no out parameter to check, and a bad
                // status is returned to the caller rather than thrown.
                var sc = (StatusCode)(uint)Convert.ChangeType(ret!, typeof(uint));
                // Good writes are reported at Debug level and any other status at Warn.
                try { var sev = sc == StatusCode.Good ? OpcUaEventSeverity.Debug : OpcUaEventSeverity.Warn;
                    ua.Events.RaiseServerEvent(ua, OpcUaEventCategory.Write, sev, nodeId, "write range " + rangeStr, sc); } catch { }
                return sc;
            }
            catch (TargetInvocationException tie) when (tie.InnerException is not null)
            {
                throw tie.InnerException;
            }
        }

        // ───────────────────────────────────────────────────────────────
        // 反射帮助
        // ───────────────────────────────────────────────────────────────

        /// <summary>按候选名顺序查找第一个存在的 P/Invoke 方法。</summary>
        private static MethodInfo? FindFirst(string[] names)
        {
            try
            {
                // Looks up the type by name without an assembly qualifier; if it cannot be found,
                // null is returned and the range feature stays off.
                var t = Type.GetType("FenleVo.DLL");
                if (t is null) return null;
                foreach (var n in names)
                {
                    // Both public and non-public static methods are accepted, so a private static
                    // declaration is found too.
                    var m = t.GetMethod(n,
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (m is not null) return m;
                }
            }
            catch { /* ignore */ }
            return null;
        }

        /// <summary>根据签名推断 Read 型 P/Invoke 的参数顺序, 返回 null 表示无法识别。</summary>
        private static object?[]? BuildReadArgs(MethodInfo m, GarlavexOpcUa ua, string nodeId,
                                                AttributeId attr, string indexRange,
                                                out int statusIdx, out int outIdx)
        {
            statusIdx = -1; outIdx = -1;
            var pms = m.GetParameters();
            var args = new object?[pms.Length];
            // (handle uint, node_id string, attr int, index_range string, out uint rc) -> nint
            // 或 (handle uint, node_id, attr, index_range, out uint rc, out nint out_value) -> uint
            uint handle = GetHandle(ua);
            for (int i = 0; i < pms.Length; i++)
            {
                var p = pms[i];
                var t = p.ParameterType;
                var name = (p.Name ?? string.Empty).ToLowerInvariant();
                // Rules are checked in a fixed order and the first match wins. A uint named like a
                // handle gets the session handle, a string whose name mentions a range gets the
                // range, and other strings get the node id. An int named like attr gets the
                // attribute id.
                if (t == typeof(uint) && (name.Contains("handle") || name == "h")) { args[i] = handle; continue; }
                if (t == typeof(string) && name.Contains("range")) { args[i] = indexRange; continue; }
                if (t == typeof(string) && (name.Contains("node") || name.Contains("id"))) { args[i] = nodeId; continue; }
                // Any string not recognised as the range is treated as the node id.
                if (t == typeof(string)) { args[i] = nodeId; continue; }          // 兜底: 第一个 string 当 node_id
                if (t == typeof(int) && name.Contains("attr")) { args[i] = (int)attr; continue; }
                // A by-reference uint is the status slot and a by-reference nint is the value
                // slot; if either type appears more than once, the last index is recorded.
                if (t.IsByRef && t.GetElementType() == typeof(uint)) { args[i] = 0u; statusIdx = i; continue; }
                if (t.IsByRef && t.GetElementType() == typeof(nint)) { args[i] = nint.Zero; outIdx = i; continue; }
                // Any remaining plain uint, int or nint parameter is filled with zero.
                if (t == typeof(uint)) { args[i] = 0u; continue; }
                if (t == typeof(int)) { args[i] = 0; continue; }
                if (t == typeof(nint)) { args[i] = nint.Zero; continue; }
                // Any other parameter type makes the signature unrecognised.
                return null;
            }
            return args;
        }

        /// <summary>根据签名推断 Write 型 P/Invoke 的参数顺序, 返回 null 表示无法识别。</summary>
        private static object?[]? BuildWriteArgs(MethodInfo m, GarlavexOpcUa ua, string nodeId,
                                                  AttributeId attr, string indexRange, Variant value)
        {
            var pms = m.GetParameters();
            var args = new object?[pms.Length];
            // Both handles are fetched once before matching, and a handle that cannot be read
            // becomes 0.
            uint handle = GetHandle(ua);
            nint variantHandle = GetVariantHandle(value);
            for (int i = 0; i < pms.Length; i++)
            {
                var p = pms[i];
                var t = p.ParameterType;
                var name = (p.Name ?? string.Empty).ToLowerInvariant();
                if (t == typeof(uint) && (name.Contains("handle") || name == "h")) { args[i] = handle; continue; }
                if (t == typeof(string) && name.Contains("range")) { args[i] = indexRange; continue; }
                if (t == typeof(string) && (name.Contains("node") || name.Contains("id"))) { args[i] = nodeId; continue; }
                if (t == typeof(string)) { args[i] = nodeId; continue; }
                if (t == typeof(int) && name.Contains("attr")) { args[i] = (int)attr; continue; }
                // Every nint parameter receives the Variant's handle, whether or not its name
                // mentions a value.
                if (t == typeof(nint) && (name.Contains("var") || name.Contains("val"))) { args[i] = variantHandle; continue; }
                if (t == typeof(nint)) { args[i] = variantHandle; continue; }
                if (t == typeof(uint)) { args[i] = 0u; continue; }
                if (t == typeof(int)) { args[i] = 0; continue; }
                // By-reference parameters match none of these rules, so a signature containing one
                // is unrecognised for writes.
                return null;
            }
            return args;
        }

        /// <summary>通过反射拿 GarlavexOpcUa 的 Handle 属性(实例状态); 失败返回 0。</summary>
        private static uint GetHandle(GarlavexOpcUa ua)
        {
            try
            {
                // The Handle property is looked up among both public and non-public instance
                // properties and unboxed as uint; a missing property or a different type falls to
                // the catch and yields 0.
                var p = typeof(GarlavexOpcUa).GetProperty("Handle",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (p is not null) return (uint)p.GetValue(ua)!;
            }
            catch { }
            return 0;
        }

        /// <summary>通过反射拿 Variant 的 Handle 属性; 失败返回 0。</summary>
        private static nint GetVariantHandle(Variant v)
        {
            try
            {
                // The Variant's Handle is looked up the same way and unboxed as nint.
                var p = typeof(Variant).GetProperty("Handle",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (p is not null) return (nint)p.GetValue(v)!;
            }
            catch { }
            return 0;
        }

        /// <summary>用反射构造一个非公开构造的 <see cref="DataValue"/>, 失败抛异常。</summary>
        private static DataValue CreateDataValue(nint handle)
        {
            // 优先使用 (handle, ownsHandle) 构造, 传 ownsHandle=true 让 DataValue 负责释放句柄
            var ctor = typeof(DataValue).GetConstructor(
                BindingFlags.Instance | BindingFlags.NonPublic,
                null, new Type[] { typeof(nint), typeof(bool) }, null);
            // Without a (nint, bool) constructor, the single-argument one is tried next, and if
            // neither exists an InvalidOperationException is thrown.
            if (ctor is not null)
                return (DataValue)ctor.Invoke(new object?[] { handle, true });
            // fallback: 单参数构造 (handle)
            var ctor2 = typeof(DataValue).GetConstructor(
                BindingFlags.Instance | BindingFlags.NonPublic,
                null, new Type[] { typeof(nint) }, null);
            if (ctor2 is not null)
                return (DataValue)ctor2.Invoke(new object?[] { handle });
            throw new InvalidOperationException("DataValue constructor not found via reflection.");
        }
    }
}
