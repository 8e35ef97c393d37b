/*
 * Extends the session with paged and server-filtered browsing. BrowseAll gathers every page of a
 * node's references, following continuation points up to a page limit and releasing any that are
 * left over. BrowseFiltered first tries a native filtered-browse entry point, found once by
 * reflection and fed arguments matched by parameter name and type; its native result list is
 * copied into managed references and then deleted. When that entry point is missing, fails or
 * yields nothing, it falls back to the session's plain Browse with client-side node-class
 * filtering.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace FenleVo;

/// <summary>
/// <see cref="BrowseAll"/> / <see cref="BrowseFiltered"/> 的扩展实现。
/// BrowseAll 返回 IReadOnlyList&lt;OpcUaReference&gt;,并以 maxPages 防翻页死循环。
/// </summary>
public static class BrowseExtensions
{
    // BrowseWithFilter 改走 native stack (GarlavexUa_Session_BrowseWithFilter) ── 服务端侧 NodeClass /
    // ReferenceType 过滤, 不再客户端 filter。
    // 入口缺失时 MethodInfo 为 null, 静默回退到客户端过滤的 Browse。
    private static readonly MethodInfo? s_dllBrowseWithFilter = TryFindDllMethod("GarlavexUa_Session_BrowseWithFilter");
    /// <summary>
    /// Returns null instead of throwing when the type or method cannot be found, and a null result
    /// is what selects the fallback path.
    /// </summary>
    private static MethodInfo? TryFindDllMethod(string name)
    {
        try
        {
            var dllType = System.Type.GetType("FenleVo.DLL");
            if (dllType is null) return null;
            return dllType.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        }
        catch { return null; }
    }

    /// <summary>Browse all pages of a node and return the accumulated reference list.</summary>
    public static IReadOnlyList<OpcUaReference> BrowseAll(this GarlavexOpcUa session, string nodeId, NodeClass filter = NodeClass.Unspecified, int maxPages = 32)
    {
        if (session is null) throw new ArgumentNullException(nameof(session));

        var accum = new List<OpcUaReference>();
        var page = session.BrowseWithPaging(nodeId, filter);
        accum.AddRange(page.References);

        // The first page counts as page one, so maxPages 32 fetches at most 32 pages in total, and
        // a maxPages of one or less returns only the first page.
        for (int i = 1; page.ContinuationPoint is { Length: > 0 } && i < maxPages; i++)
        {
            page = session.BrowseNext(page.ContinuationPoint, false);
            accum.AddRange(page.References);
        }

        // If there's still a continuation point, release it
        if (page.ContinuationPoint is { Length: > 0 })
        {
            // BrowseNext with the release flag set frees the server-side continuation point; any
            // error is ignored because the collected pages are already complete.
            try { session.BrowseNext(page.ContinuationPoint, true); } catch { }
        }

        return accum;
    }

    /// <summary>server 侧 NodeClass / ReferenceType 过滤 (native stack 实现, 入口缺失或调用失败时退化为客户端过滤)。</summary>
    public static IReadOnlyList<OpcUaReference> BrowseFiltered(
        this GarlavexOpcUa session,
        string nid,
        NodeClass nodeClassFilter = NodeClass.Unspecified,
        BrowseDirection direction = BrowseDirection.Forward,
        string? referenceTypeId = null,
        bool includeSubtypes = true,
        uint resultMask = 63u)
    {
        if (session is null) throw new ArgumentNullException(nameof(session));
        if (nid is null) throw new ArgumentNullException(nameof(nid));

        // 优先反射调 stack method GarlavexUa_Session_BrowseWithFilter（入口缺失时为 null）
        if (s_dllBrowseWithFilter is not null)
        {
            try
            {
                // A null argument array means the native signature has a parameter type this code
                // cannot fill, and control drops to the fallback.
                var args = BuildStackBrowseArgs(s_dllBrowseWithFilter, session, nid, nodeClassFilter, direction, referenceTypeId, includeSubtypes, resultMask);
                if (args is not null)
                {
                    uint rawStatus = (uint)s_dllBrowseWithFilter.Invoke(null, args)!;
                    // Reflection writes the out value back into the argument array, so the last
                    // slot holds the native result pointer. A nonzero status or a zero pointer
                    // skips to the fallback.
                    if (rawStatus == 0u && args[^1] is IntPtr ptr && ptr != IntPtr.Zero)
                    {
                        try
                        {
                            return ExtractReferences(ptr);
                        }
                        finally
                        {
                            // Deleting in finally frees the native list even if extraction throws;
                            // the strings ExtractReferences copied stay valid afterwards.
                            TryDeleteResult(ptr);
                        }
                    }
                }
            }
            catch (Exception ex) { session.Events.RaiseServerEvent(session, OpcUaEventCategory.Browse, OpcUaEventSeverity.Warn, nid,
                $"BrowseFiltered native invoke failed: {ex.Message}", StatusCode.BadCommunicationError); }
        }
        else if (!s_warnedNoStackFilter)
        {
            // The flag is set before the event is raised, so this warning goes out at most once
            // per process even if raising it throws. The fallback below also ignores direction and
            // resultMask.
            s_warnedNoStackFilter = true;
            try { session.Events.RaiseServerEvent(session, OpcUaEventCategory.Browse, OpcUaEventSeverity.Warn, nid,
                "未找到 GarlavexUa_Session_BrowseWithFilter 入口, BrowseFiltered 退化为 NodeClass 客户端过滤",
                StatusCode.Good); } catch { }
        }

        // 退化: 入口缺失或调用失败 — 服务端 Browse 全量, 客户端 NodeClass 过滤（不再处理 referenceTypeId/subtype）
        return session.Browse(nid, nodeClassFilter);
    }

    private static bool s_warnedNoStackFilter;

    /// <summary>
    /// Returns an array ready for MethodInfo.Invoke, or null as soon as any parameter has a type
    /// not handled below.
    /// </summary>
    private static object?[]? BuildStackBrowseArgs(MethodInfo m, GarlavexOpcUa session, string nid, NodeClass ncFilter, BrowseDirection dir, string? refType, bool includeSubtypes, uint mask)
    {
        // Standard signature:
        //   uint GarlavexUa_Session_BrowseWithFilter(uint handle, string nodeId, int nodeClassFilter,
        //                                          int direction, string? referenceTypeId,
        //                                          int includeSubtypes, uint resultMask,
        //                                          out IntPtr outResult)
        var ps = m.GetParameters();
        var args = new object?[ps.Length];
        // 取 session 内部 native handle
        uint handleValue = 0;
        try
        {
            var prop = typeof(GarlavexOpcUa).GetProperty("Handle",
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            // If the session has no readable Handle property, or reading it fails, the handle
            // stays zero and the native call still goes ahead with it.
            if (prop is not null) handleValue = (uint)prop.GetValue(session)!;
        }
        catch { }
        for (int i = 0; i < ps.Length; i++)
        {
            var p = ps[i];
            var pt = p.ParameterType;
            var pname = (p.Name ?? string.Empty).ToLowerInvariant();
            // Each slot is chosen by type and lower-cased name. For the documented signature,
            // "referenceTypeId" contains "ref" and gets the reference type, while "nodeId" gets
            // the node id. "nodeClassFilter" matches "class", "direction" matches "dir" and
            // "includeSubtypes" matches "sub", which becomes 1 or 0. The by-ref IntPtr out
            // parameter starts as zero, and any other uint or int gets zero.
            if (pt == typeof(uint) && (pname.Contains("handle") || pname == "h"))
                args[i] = handleValue;
            else if (pt == typeof(string))
                args[i] = pname.Contains("ref") ? refType : nid;
            else if (pt == typeof(int) && pname.Contains("dir"))
                args[i] = (int)dir;
            else if (pt == typeof(int) && pname.Contains("class"))
                args[i] = (int)ncFilter;
            else if (pt == typeof(int) && pname.Contains("sub"))
                args[i] = includeSubtypes ? 1 : 0;
            else if (pt == typeof(uint) && (pname.Contains("mask") || pname.Contains("result")))
                args[i] = mask;
            else if (pt == typeof(IntPtr) && p.IsOut)
                args[i] = IntPtr.Zero;
            else if (pt.IsByRef && pt.GetElementType() == typeof(IntPtr))
                args[i] = IntPtr.Zero;
            else if (pt == typeof(uint))
                args[i] = 0u;
            else if (pt == typeof(int))
                args[i] = 0;
            else
                return null;
        }
        return args;
    }

    /// <summary>
    /// Looks up the accessor entry points by name on every call, and returns an empty list when the
    /// count or reference accessor is absent.
    /// </summary>
    private static IReadOnlyList<OpcUaReference> ExtractReferences(IntPtr browseResultPtr)
    {
        var dllType = System.Type.GetType("FenleVo.DLL");
        if (dllType is null) return Array.Empty<OpcUaReference>();

        var getCount = dllType.GetMethod("GarlavexUa_BrowseResult_GetCount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        var getReference = dllType.GetMethod("GarlavexUa_BrowseResult_GetReference", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        var getBrowseName = dllType.GetMethod("GarlavexUa_Ref_GetBrowseName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        var getDisplayName = dllType.GetMethod("GarlavexUa_Ref_GetDisplayName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        var getNodeClass = dllType.GetMethod("GarlavexUa_Ref_GetNodeClass", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        var getNodeId = dllType.GetMethod("GarlavexUa_Ref_GetNodeIdString", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

        if (getCount is null || getReference is null) return Array.Empty<OpcUaReference>();

        uint count = (uint)getCount.Invoke(null, new object[] { browseResultPtr })!;
        var list = new List<OpcUaReference>((int)count);
        const int bufLen = 256;
        // One 256-byte unmanaged buffer is reused for every node id. The id accessor returns
        // nonzero when it wrote a string; otherwise NodeId stays null.
        var buf = Marshal.AllocHGlobal(bufLen);
        try
        {
            for (uint i = 0; i < count; i++)
            {
                var refPtr = (IntPtr)getReference.Invoke(null, new object[] { browseResultPtr, i })!;
                // Zero reference pointers are skipped, so the list can hold fewer than count
                // entries. A missing name or class accessor leaves that field null or zero.
                if (refPtr == IntPtr.Zero) continue;
                string? bn = null, dn = null;
                int nc = 0;
                if (getBrowseName is not null) bn = Marshal.PtrToStringUTF8((IntPtr)getBrowseName.Invoke(null, new object[] { refPtr })!);
                if (getDisplayName is not null) dn = Marshal.PtrToStringUTF8((IntPtr)getDisplayName.Invoke(null, new object[] { refPtr })!);
                if (getNodeClass is not null) nc = (int)getNodeClass.Invoke(null, new object[] { refPtr })!;
                string? nidStr = null;
                if (getNodeId is not null)
                {
                    int rc = (int)getNodeId.Invoke(null, new object[] { refPtr, buf, bufLen })!;
                    if (rc != 0) nidStr = Marshal.PtrToStringUTF8(buf);
                }
                list.Add(new OpcUaReference { NodeId = nidStr, BrowseName = bn, DisplayName = dn, NodeClass = (NodeClass)nc });
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
        return list;
    }

    /// <summary>
    /// Looks up the native delete entry point each time and swallows any failure, so a missing or
    /// failing delete never reaches the caller.
    /// </summary>
    private static void TryDeleteResult(IntPtr p)
    {
        try
        {
            var dllType = System.Type.GetType("FenleVo.DLL");
            var m = dllType?.GetMethod("GarlavexUa_BrowseResult_Delete", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (m is null) return;
            m.Invoke(null, new object[] { p });
        }
        catch { }
    }
}
