/*
 * Wraps one native subscription handle and the monitored items (MI) added to it, turning each
 * native data-change callback into a DataChanged event and a session-level data-change event.
 * Every add, and every successful mode or sampling change, is mirrored in _miCache. When the
 * session raises Reconnected, RecreateAsync can first try a server-side transfer and otherwise
 * create a new handle and replay each cached item with its mode, queue, sampling and filter.
 * Callback delegates are parked in _keepAlive so native code can keep calling them. A
 * BadNodeIdUnknown status in any callback drops that item from both maps. Dispose unhooks the
 * reconnect handler and deletes the native handle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace FenleVo;

public sealed class OpcUaSubscription : IDisposable
{
    /// <summary>
    /// Owning session: its Handle goes to the native create and transfer calls, and its Events
    /// (reached through ?. everywhere) receive diagnostics.
    /// </summary>
    internal GarlavexOpcUa Session { get; }
    /// <summary>
    /// Current native subscription handle. Every native call here reads it fresh. RecreateAsync
    /// replaces it on an explicit rebuild and Dispose zeroes it.
    /// </summary>
    internal uint Handle        { get; private set; }
    /// <summary>
    /// Raised synchronously inside the native callback, so handlers run on whatever thread invokes
    /// that callback. An exception a handler throws is swallowed by the callback's catch.
    /// </summary>
    public event EventHandler<DataChangeEventArgs>? DataChanged;
    /// <summary>显式重建(新句柄)并重新添加缓存 MI 之后触发; Transfer 恢复时不触发。</summary>
    internal event Action? Rebuilt;

    /// <summary>
    /// Holds the requested interval after construction and the server-revised interval after
    /// Modify. CreateSubscriptionOnStack reuses it on rebuild.
    /// </summary>
    public double PublishingIntervalMs { get; private set; }
    /// <summary>
    /// Low 28 bits of Handle, e.g. handle 0x10000005 gives id 5. It is recomputed whenever Handle
    /// changes in RecreateAsync.
    /// </summary>
    public uint   SubscriptionId       { get; private set; }

    /// <summary>
    /// Config values remembered so that an explicit rebuild recreates the subscription with the
    /// same settings. The constructor seeds them and Modify updates them.
    /// </summary>
    private uint            _maxNotifications;
    private byte            _priority;
    /// <summary>
    /// MI handle to node-id string. The callbacks read it to fill NodeId. RemoveByNodeId and
    /// MonitoredNodeIds read it too.
    /// </summary>
    private readonly ConcurrentDictionary<uint, string> _itemsByHandle = new();
    /// <summary>
    /// Every delegate handed to native code is added here and nothing in this class removes them,
    /// so each stays reachable for the object's lifetime, including callbacks of removed items.
    /// </summary>
    private readonly ConcurrentBag<DLL.OnDataChange> _keepAlive = new();
    /// <summary>
    /// Keyed by the current MI handle. Each spec holds what RecreateAsync needs to re-add an item
    /// after the handle changes.
    /// </summary>
    private readonly ConcurrentDictionary<uint, MonitoredItemSpec> _miCache = new();
    /// <summary>
    /// Placeholder defaults; the constructor overwrites both with the values from the native config
    /// init.
    /// </summary>
    private uint                          _lifetimeCount     = 1200;
    private uint                          _maxKeepAliveCount = 50;
    /// <summary>
    /// Last status returned by the native publishing-mode call in the PublishingEnabled setter.
    /// </summary>
    private StatusCode                    _lastEnabled;
    /// <summary>
    /// Serialises RecreateAsync so overlapping reconnect notifications rebuild one at a time.
    /// </summary>
    private readonly object               _recreateLock = new();

    internal OpcUaSubscription(GarlavexOpcUa session, double publishingIntervalMs)
    {
        Session = session;
        var cfg = new DLL.SubscriptionConfig();
        // Init fills every config field with native defaults before the interval is overridden,
        // and the defaults are copied into fields so a rebuild reuses them.
        DLL.GarlavexUa_SubscriptionConfig_Init(ref cfg);
        cfg.publishing_interval_ms = publishingIntervalMs;
        _lifetimeCount     = cfg.lifetime_count;
        _maxKeepAliveCount = cfg.max_keep_alive_count;
        _maxNotifications  = cfg.max_notifications;
        _priority          = cfg.priority;
        // Failure throws before Handle is set and before the reconnect handler is attached, so a
        // failed construction leaves nothing registered.
        var rc = (StatusCode)DLL.GarlavexUa_Subscription_Create(session.Handle, ref cfg, out var sub);
        if (rc != StatusCode.Good) throw new OpcUaException("Subscription_Create failed", rc);
        Handle = sub;
        PublishingIntervalMs = publishingIntervalMs;
        SubscriptionId       = sub & 0x0FFFFFFF;
        // Diagnostics are wrapped in try so an event handler's exception cannot abort
        // construction.
        try { Session?.Events?.RaiseServerEvent(this, OpcUaEventCategory.SubscriptionCreated,
            OpcUaEventSeverity.Info, $"sub={SubscriptionId}", $"PublishingInterval={publishingIntervalMs}ms"); } catch { }
        // Paired with the unsubscribe in Dispose; without it a reconnect would leave this
        // subscription on a dead server session.
        try { if (Session?.Events is not null) Session.Events.Reconnected += OnSessionReconnected; } catch { }
    }

    /// <summary>
    /// An event handler, hence async void. The outer catch keeps any exception from escaping the
    /// async void method.
    /// </summary>
    private async void OnSessionReconnected(object? sender, ConnectionEventArgs e)
    {
        try
        {
            var rc = await RecreateAsync().ConfigureAwait(false);
            // Only failure is reported here; RecreateAsync raises its own SubscriptionRestored
            // event on success.
            if (rc != StatusCode.Good)
                Session?.Events?.RaiseServerEvent(this, OpcUaEventCategory.SubscriptionLost,
                    OpcUaEventSeverity.Error, $"sub={SubscriptionId}", $"重建失败: {rc}", rc);
        }
        catch { }
    }

    /// <summary>
    /// Adds one node to the subscription. Throws OpcUaException if the native add fails. On success
    /// it records the item as Reporting, queue 1, discard-oldest, with the sampling value as passed
    /// (-1 included).
    /// </summary>
    public uint Add(string nodeIdString, AttributeId attribute = AttributeId.Value,
                    double samplingIntervalMs = -1)
    {
        uint[] miRef = new uint[1];
        DLL.OnDataChange cb = (_, mi, dvPtr, _) =>
        {
            try
            {
                // Defaults used when the native pointer is zero: status Bad, every other field
                // null.
                string? str = null, dt = null;
                StatusCode status = StatusCode.Bad;
                DateTime? src = null, srv = null;
                if (dvPtr != IntPtr.Zero)
                {
                    // Wraps the native DataValue only for reading; the using scope ends the
                    // wrapper before the callback returns.
                    using var dv = new DataValue(dvPtr, ownsHandle: false);
                    status = dv.Status; src = dv.SourceTimestamp; srv = dv.ServerTimestamp;
                    try
                    {
                        // Value decoding has its own try so a conversion failure still delivers
                        // status and timestamps, with null value and type strings.
                        var v = dv.Value;
                        if (v is not null) { dt = v.DataType.ToString(); str = v.ToString(); }
                    } catch { }
                }
                _itemsByHandle.TryGetValue(miRef[0], out var nid);
                var args = new DataChangeEventArgs {
                    MonitoredItemHandle = miRef[0], NodeId = nid,
                    ValueString = str, DataTypeName = dt,
                    Status = status, SourceTimestamp = src, ServerTimestamp = srv
                };
                // Subscribers see the value before the session-level event and before any
                // node-removed cleanup.
                DataChanged?.Invoke(this, args);
                try { Session?.Events?.RaiseDataChange(this, nid, str, status); } catch { }
                // HandleNodeRemoved deletes the item and raises a second DataChanged for the same
                // handle.
                if (status == StatusCode.BadNodeIdUnknown)
                    HandleNodeRemoved(miRef[0], nid);
            } catch { }
        };
        // Kept alive before the native call and regardless of its outcome, so the garbage
        // collector cannot reclaim a delegate whose pointer native code still holds.
        _keepAlive.Add(cb);
        var rc = (StatusCode)DLL.GarlavexUa_Subscription_AddNode(
            Handle, nodeIdString, (int)attribute, samplingIntervalMs, cb, IntPtr.Zero, out var mi);
        if (rc != StatusCode.Good) throw new OpcUaException($"Add '{nodeIdString}' failed", rc);
        miRef[0] = mi;
        _itemsByHandle[mi] = nodeIdString;
        _miCache[mi] = new MonitoredItemSpec(mi, nodeIdString, attribute, MonitoringMode.Reporting,
            samplingIntervalMs, QueueSize: 1, DiscardOldest: true, FilterDef: null);
        try { Session?.Events?.RaiseServerEvent(this, OpcUaEventCategory.MonitoredItemAdded,
            OpcUaEventSeverity.Info, nodeIdString, $"mi={mi}"); } catch { }
        return mi;
    }

    /// <summary>
    /// Overload that adds with the basic settings and then applies mode, queue and filter as
    /// separate follow-up calls. A failed mode or queue change is swallowed, leaving the item in
    /// Reporting mode with queue 1.
    /// </summary>
    public uint Add(string nodeId, AttributeId attr, double samplingIntervalMs,
                    MonitoringMode mode, uint queueSize, bool discardOldest,
                    DataChangeFilter? filter)
    {
        uint mi = Add(nodeId, attr, samplingIntervalMs);
        if (_miCache.TryGetValue(mi, out var spec))
            _miCache[mi] = spec with { FilterDef = filter };    // mode 与 queue 由 SetMode/ModifyItem 成功后记入
        if (mode != MonitoringMode.Reporting) { try { SetMode(mi, mode); } catch (Exception) { } }
        // Runs only when queue or discard differ from the base Add defaults. For example,
        // queueSize 5 calls ModifyItem(mi, samplingIntervalMs, 5, discardOldest), and a Good
        // result updates the cache inside ModifyMonitoredItems.
        if (queueSize != 1 || !discardOldest) { try { ModifyItem(mi, samplingIntervalMs, queueSize, discardOldest); } catch (Exception) { } }
        // DataChangeFilter 经反射找到 DLL 的 GarlavexUa_MonitoredItem_SetDataChangeFilter 应用；缓存供重建时还原
        if (filter is not null && !TryApplyDataChangeFilterReflect(mi, filter, out var fNote))
        {
            try { Session?.Events?.RaiseServerEvent(this, OpcUaEventCategory.Diagnostic,
                OpcUaEventSeverity.Warn, nodeId, $"DataChangeFilter 未生效 ({fNote}), filter 仅缓存供重建用"); } catch { }
        }
        return mi;
    }
    
    /// <summary>
    /// Looks up each candidate name on the DLL type in order. The first public static one with 5 or
    /// 4 parameters is invoked and its result decides the outcome. Candidates with any other
    /// parameter count are skipped. detail carries a short explanation for the warning event.
    /// </summary>
    private bool TryApplyDataChangeFilterReflect(uint mi, DataChangeFilter filter, out string detail)
    {
        detail = "";
        try
        {
            var ty = typeof(DLL);
            foreach (var name in new[] { "GarlavexUa_MonitoredItem_AddWithFilter",
                                          "GarlavexUa_MonitoredItem_SetFilter",
                                          "GarlavexUa_MonitoredItem_SetDataChangeFilter",
                                          "GarlavexUa_Subscription_SetMonitoredItemFilter" })
            {
                var m = ty.GetMethod(name, BindingFlags.Static | BindingFlags.Public);
                if (m is null) continue;
                var ps = m.GetParameters();
                object[]? args = null;
                // The 5-parameter form also takes the trigger; the 4-parameter form sends only
                // deadband type and value.
                if (ps.Length == 5)
                    args = new object[] { Handle, mi, (int)filter.Trigger, (int)filter.DeadbandType, filter.DeadbandValue };
                else if (ps.Length == 4)
                    args = new object[] { Handle, mi, (int)filter.DeadbandType, filter.DeadbandValue };
                else { detail = $"{name} 参数个数={ps.Length} 不匹配预期"; continue; }
                try
                {
                    var raw = m.Invoke(null, args);
                    // A return of 0 counts as success. For example, if the first name is absent
                    // and the second has 4 parameters and returns 0, detail becomes that name plus
                    // " OK" and the method returns true.
                    uint rc = raw is uint ru ? ru : Convert.ToUInt32(raw);
                    if (rc == 0) { detail = name + " OK"; return true; }
                    detail = $"{name} → {(StatusCode)rc}";
                    return false;
                }
                catch (TargetInvocationException tie)
                { detail = name + " 调用异常: " + tie.InnerException?.GetType().Name; return false; }
            }
            // Reached when no candidate exists or every one had the wrong parameter count; this
            // message replaces any earlier count note.
            detail = "DLL 中未找到 AddWithFilter/SetFilter 等候选方法";
            return false;
        }
        catch (Exception ex)
        { detail = "反射异常: " + ex.GetType().Name; return false; }
    }

    /// <summary>
    /// Batch add through one native call. Node strings are marshalled as UTF-8 into an unmanaged
    /// pointer array, and all items share a single callback. One entry per input comes back in the
    /// same order, including failed entries with handle 0, which are not recorded.
    /// </summary>
    public IReadOnlyList<(uint MonitoredItemHandle, StatusCode Status)> AddMany(
        IReadOnlyList<string> nodeIds, AttributeId attribute = AttributeId.Value)
    {
        if (nodeIds is null) throw new ArgumentNullException(nameof(nodeIds));
        int n = nodeIds.Count;
        var result = new List<(uint, StatusCode)>(n);
        // An empty list returns at once without touching native code.
        if (n == 0) return result;

        IntPtr nodesArr = IntPtr.Zero, attrArr = IntPtr.Zero,
                mIs  = IntPtr.Zero, sts   = IntPtr.Zero;
        // Starts zeroed, so the finally block frees only the strings actually allocated if
        // marshalling stops partway.
        IntPtr[] strPtrs = new IntPtr[n];
        DLL.OnDataChange? cb = null;
        try
        {
            for (int i = 0; i < n; i++)
                strPtrs[i] = Marshal.StringToCoTaskMemUTF8(nodeIds[i] ?? "");
            nodesArr = Marshal.AllocHGlobal(IntPtr.Size * n);
            for (int i = 0; i < n; i++)
                Marshal.WriteIntPtr(nodesArr, i * IntPtr.Size, strPtrs[i]);
            attrArr = Marshal.AllocHGlobal(4 * n);
            for (int i = 0; i < n; i++)
                Marshal.WriteInt32(attrArr, i * 4, (int)attribute);
            mIs = Marshal.AllocHGlobal(4 * n);
            sts = Marshal.AllocHGlobal(4 * n);
            // Output slots are zeroed first so any slot native code leaves unwritten reads back as
            // handle 0 and status 0.
            for (int i = 0; i < n; i++) {
                Marshal.WriteInt32(mIs, i * 4, 0);
                Marshal.WriteInt32(sts, i * 4, 0);
            }
            // The shared trampoline takes the MI handle from its callback argument, because the
            // handles are unknown when it is created.
            cb = MakeTrampoline();
            _keepAlive.Add(cb);
            var rc = (StatusCode)DLL.GarlavexUa_Subscription_AddNodes(
                Handle, nodesArr, attrArr, (uint)n, cb, mIs, sts);
            // Overall failure throws; the finally block still frees every unmanaged buffer and
            // string.
            if (rc != StatusCode.Good) throw new OpcUaException("AddMany failed", rc);
            for (int i = 0; i < n; i++) {
                uint mi = (uint)Marshal.ReadInt32(mIs, i * 4);
                uint st = (uint)Marshal.ReadInt32(sts, i * 4);
                if (mi != 0) {
                    _itemsByHandle[mi] = nodeIds[i];
                    // Batch-added items are cached with sampling -1, so a rebuild replays them
                    // with that value.
                    _miCache[mi] = new MonitoredItemSpec(mi, nodeIds[i], attribute, MonitoringMode.Reporting,
                        SamplingIntervalMs: -1, QueueSize: 1, DiscardOldest: true, FilterDef: null);
                }
                result.Add((mi, (StatusCode)st));
            }
            return result;
        }
        finally
        {
            if (sts    != IntPtr.Zero) Marshal.FreeHGlobal(sts);
            if (mIs    != IntPtr.Zero) Marshal.FreeHGlobal(mIs);
            if (attrArr!= IntPtr.Zero) Marshal.FreeHGlobal(attrArr);
            if (nodesArr!= IntPtr.Zero) Marshal.FreeHGlobal(nodesArr);
            for (int i = 0; i < n; i++)
                if (strPtrs[i] != IntPtr.Zero) Marshal.FreeCoTaskMem(strPtrs[i]);
        }
    }

    /// <summary>
    /// Same conversion as the callback in the single Add, but keyed by the mi argument the native
    /// code passes. AddMany and the rebuild path use it, because they cannot capture a handle in
    /// advance.
    /// </summary>
    private DLL.OnDataChange MakeTrampoline() => (_, mi, dvPtr, _) =>
    {
        try
        {
            string? str = null, dt = null;
            StatusCode status = StatusCode.Bad;
            DateTime? src = null, srv = null;
            if (dvPtr != IntPtr.Zero)
            {
                using var dv = new DataValue(dvPtr, ownsHandle: false);
                status = dv.Status; src = dv.SourceTimestamp; srv = dv.ServerTimestamp;
                try
                {
                    var v = dv.Value;
                    if (v is not null) { dt = v.DataType.ToString(); str = v.ToString(); }
                } catch { }
            }
            _itemsByHandle.TryGetValue(mi, out var nid);
            var args = new DataChangeEventArgs {
                MonitoredItemHandle = mi, NodeId = nid,
                ValueString = str, DataTypeName = dt,
                Status = status, SourceTimestamp = src, ServerTimestamp = srv
            };
            DataChanged?.Invoke(this, args);
            try { Session?.Events?.RaiseDataChange(this, nid, str, status); } catch { }
            if (status == StatusCode.BadNodeIdUnknown)
                HandleNodeRemoved(mi, nid);
        } catch { }
    };

    /// <summary>
    /// The native delete's return value is ignored, and both local maps are cleared either way. An
    /// unknown handle yields an empty node id in the event.
    /// </summary>
    public void Remove(uint monitoredItemHandle)
    {
        DLL.GarlavexUa_MonitoredItem_Delete(Handle, monitoredItemHandle);
        _itemsByHandle.TryRemove(monitoredItemHandle, out var nid);
        _miCache.TryRemove(monitoredItemHandle, out _);
        try { Session?.Events?.RaiseServerEvent(this, OpcUaEventCategory.MonitoredItemRemoved,
            OpcUaEventSeverity.Info, nid ?? "", $"mi={monitoredItemHandle}"); } catch { }
    }

    /// <summary>
    /// Exact, case-sensitive match against every MI. Returns how many were removed, e.g. 2 if the
    /// same node was added twice.
    /// </summary>
    public int RemoveByNodeId(string nodeId)
    {
        int removed = 0;
        var toRemove = new List<uint>();
        // Matching handles are collected first and removed afterwards, so the map is not changed
        // while it is being enumerated.
        foreach (var kvp in _itemsByHandle)
            if (kvp.Value == nodeId) toRemove.Add(kvp.Key);
        foreach (var h in toRemove) { Remove(h); removed++; }
        return removed;
    }

    public StatusCode PublishingEnabled
    {
        // Write-only: Good enables publishing and any other status disables it.
        set => _lastEnabled = (StatusCode)DLL.GarlavexUa_Subscription_SetPublishingMode(
            Handle, value == StatusCode.Good ? 1 : 0);
    }

    public IReadOnlyList<string> MonitoredNodeIds
    {
        get
        {
            // Returns a snapshot copy in no set order; a node added twice appears twice.
            var list = new List<string>(_itemsByHandle.Count);
            foreach (var s in _itemsByHandle.Values) list.Add(s);
            return list;
        }
    }

    /// <summary>
    /// Sends the requested settings and keeps the server-revised interval, lifetime and keep-alive
    /// counts, but the requested max-notifications and priority, for which no revised value comes
    /// back. Failure throws before any field changes.
    /// </summary>
    public ModifySubscriptionResult Modify(
        double publishingIntervalMs,
        uint lifetimeCount = 1200,
        uint maxKeepAliveCount = 50,
        uint maxNotificationsPerPublish = 0,
        byte priority = 0)
    {
        var rc = (StatusCode)DLL.GarlavexUa_Subscription_Modify(
            Handle, publishingIntervalMs, lifetimeCount, maxKeepAliveCount,
            maxNotificationsPerPublish, priority,
            out double revisedMs, out uint revisedLife, out uint revisedKeep);
        if (rc != StatusCode.Good)
            throw new OpcUaException("Subscription_Modify failed", rc);
        PublishingIntervalMs = revisedMs;
        _lifetimeCount       = revisedLife;
        _maxKeepAliveCount   = revisedKeep;
        _maxNotifications    = maxNotificationsPerPublish;
        _priority            = priority;
        // Reported under the SubscriptionCreated category, with a Modify prefix in the detail
        // text.
        try { Session?.Events?.RaiseServerEvent(this, OpcUaEventCategory.SubscriptionCreated,
            OpcUaEventSeverity.Info, $"sub={SubscriptionId}",
            $"Modify: PublishingInterval={revisedMs}ms LifetimeCount={revisedLife} KeepAlive={revisedKeep}"); } catch { }
        return new ModifySubscriptionResult {
            RevisedPublishingIntervalMs = revisedMs,
            RevisedLifetimeCount        = revisedLife,
            RevisedMaxKeepAliveCount    = revisedKeep
        };
    }

    /// <summary>
    /// Batch mode change. Overall failure throws. Otherwise each per-item status is returned in
    /// input order, and each Good item that is in the cache has its Mode updated so a rebuild
    /// restores it.
    /// </summary>
    public IReadOnlyList<StatusCode> SetMonitoringMode(MonitoringMode mode, IReadOnlyList<uint> miHandles)
    {
        if (miHandles is null) throw new ArgumentNullException(nameof(miHandles));
        int n = miHandles.Count;
        // Empty input returns an empty array without a native call.
        if (n == 0) return Array.Empty<StatusCode>();
        IntPtr miPtr  = Marshal.AllocHGlobal(4 * n);
        IntPtr stPtr  = Marshal.AllocHGlobal(4 * n);
        try
        {
            for (int i = 0; i < n; i++) {
                Marshal.WriteInt32(miPtr, i * 4, (int)miHandles[i]);
                Marshal.WriteInt32(stPtr, i * 4, 0);
            }
            var rc = (StatusCode)DLL.GarlavexUa_Subscription_SetMonitoringMode(
                Handle, (int)mode, miPtr, (uint)n, stPtr);
            if (rc != StatusCode.Good)
                throw new OpcUaException("SetMonitoringMode failed", rc);
            var result = new List<StatusCode>(n);
            for (int i = 0; i < n; i++)
            {
                var s = (StatusCode)(uint)Marshal.ReadInt32(stPtr, i * 4);
                result.Add(s);
                if (s == StatusCode.Good && _miCache.TryGetValue(miHandles[i], out var spec))
                    _miCache[miHandles[i]] = spec with { Mode = mode };
            }
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(stPtr);
            Marshal.FreeHGlobal(miPtr);
        }
    }

    /// <summary>
    /// Batch change of sampling and queue. Requests are written as contiguous native structs, and
    /// three parallel output arrays receive the status, revised interval and revised queue for each
    /// item. Overall failure throws; every buffer is freed in finally.
    /// </summary>
    public IReadOnlyList<ModifyMonitoredItemResult> ModifyMonitoredItems(
        IReadOnlyList<MonitoredItemModifyRequest> requests)
    {
        if (requests is null) throw new ArgumentNullException(nameof(requests));
        int n = requests.Count;
        if (n == 0) return Array.Empty<ModifyMonitoredItemResult>();
        int structSize = Marshal.SizeOf<DLL.MonitoredItemModifyRequest>();
        IntPtr reqPtr  = Marshal.AllocHGlobal(structSize * n);
        IntPtr stPtr   = Marshal.AllocHGlobal(4 * n);
        IntPtr intvPtr = Marshal.AllocHGlobal(8 * n);
        IntPtr qPtr    = Marshal.AllocHGlobal(4 * n);
        try
        {
            for (int i = 0; i < n; i++) {
                var src = requests[i];
                var native = new DLL.MonitoredItemModifyRequest {
                    mi_handle         = src.MonitoredItemHandle,
                    sampling_interval_ms = src.SamplingIntervalMs,
                    queue_size        = src.QueueSize,
                    discard_oldest    = src.DiscardOldest ? 1 : 0
                };
                // fDeleteOld is false because the buffer is freshly allocated and holds no earlier
                // struct to release.
                Marshal.StructureToPtr(native, IntPtr.Add(reqPtr, i * structSize), fDeleteOld: false);
                Marshal.WriteInt32(stPtr,   i * 4, 0);
                Marshal.WriteInt64(intvPtr, i * 8, 0L);
                Marshal.WriteInt32(qPtr,    i * 4, 0);
            }
            var rc = (StatusCode)DLL.GarlavexUa_Subscription_ModifyMonitoredItems(
                Handle, reqPtr, (uint)n, stPtr, intvPtr, qPtr);
            if (rc != StatusCode.Good)
                throw new OpcUaException("ModifyMonitoredItems failed", rc);
            var results = new List<ModifyMonitoredItemResult>(n);
            for (int i = 0; i < n; i++)
            {
                var sc = (StatusCode)(uint)Marshal.ReadInt32(stPtr, i * 4);
                // Each interval slot is 8 bytes; the 64-bit pattern is reread as a double.
                double revMs = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(intvPtr, i * 8));
                uint   revQ  = (uint)Marshal.ReadInt32(qPtr, i * 4);
                results.Add(new ModifyMonitoredItemResult {
                    Status = sc, RevisedSamplingIntervalMs = revMs, RevisedQueueSize = revQ
                });
                // The cache keeps the server-revised interval and queue and the requested discard
                // flag. For example, a 100 ms, queue 5 request revised to 100 ms and 5 is cached
                // as exactly that.
                if (sc == StatusCode.Good && _miCache.TryGetValue(requests[i].MonitoredItemHandle, out var spec))
                    _miCache[requests[i].MonitoredItemHandle] = spec with {
                        SamplingIntervalMs = revMs, QueueSize = revQ, DiscardOldest = requests[i].DiscardOldest
                    };
            }
            return results;
        }
        finally
        {
            Marshal.FreeHGlobal(qPtr);
            Marshal.FreeHGlobal(intvPtr);
            Marshal.FreeHGlobal(stPtr);
            Marshal.FreeHGlobal(reqPtr);
        }
    }

    /// <summary>
    /// Returns the native status without throwing.
    /// </summary>
    public StatusCode Republish(uint retransmitSequenceNumber)
        => (StatusCode)DLL.GarlavexUa_Subscription_Republish(Handle, retransmitSequenceNumber);

    /// <summary>
    /// Single-item wrapper over ModifyMonitoredItems, so it also throws when the batch call fails
    /// and also updates the cache on Good.
    /// </summary>
    public ModifyMonitoredItemResult ModifyItem(uint monitoredItemHandle,
        double samplingIntervalMs, uint queueSize = 1, bool discardOldest = true)
    {
        var list = ModifyMonitoredItems(new[] {
            new MonitoredItemModifyRequest {
                MonitoredItemHandle = monitoredItemHandle,
                SamplingIntervalMs = samplingIntervalMs,
                QueueSize = queueSize,
                DiscardOldest = discardOldest
            }
        });
        return list.Count > 0 ? list[0] : new ModifyMonitoredItemResult { Status = StatusCode.Bad };
    }

    /// <summary>
    /// Single-item wrapper over SetMonitoringMode with the same throwing and caching behaviour.
    /// </summary>
    public StatusCode SetMode(uint monitoredItemHandle, MonitoringMode mode)
    {
        var list = SetMonitoringMode(mode, new[] { monitoredItemHandle });
        return list.Count > 0 ? list[0] : StatusCode.Bad;
    }

    // 当 DataChange.status == BadNodeIdUnknown 时:
    //  1. 从 _miCache 移除,
    //  2. 调用 GarlavexUa_MonitoredItem_Delete(Handle, mi),
    //  3. emit NodeRemoved 事件,
    //  4. 再次派发一次 DataChangedEventArgs, status=BadNodeIdUnknown。
    private void HandleNodeRemoved(uint mi, string? nodeId)
    {
        try {
            // Removing from the cache first makes this idempotent: a later BadNodeIdUnknown for
            // the same handle finds nothing and returns, so the cleanup and events happen once.
            if (!_miCache.TryRemove(mi, out _)) return;
            _itemsByHandle.TryRemove(mi, out var nid2);
            // The callback may pass no node id; the removed map entry supplies it, or an empty
            // string.
            if (string.IsNullOrEmpty(nodeId)) nodeId = nid2 ?? "";
            try { DLL.GarlavexUa_MonitoredItem_Delete(Handle, mi); } catch { }
            Session?.Events?.RaiseServerEvent(this, OpcUaEventCategory.NodeRemoved,
                OpcUaEventSeverity.Warn, nodeId,
                "节点已被服务端删除, MI 已自动清理", StatusCode.BadNodeIdUnknown);
            // 再派发一次 DataChange,上层有机会刷新 UI/TreeNode
            try {
                DataChanged?.Invoke(this, new DataChangeEventArgs {
                    MonitoredItemHandle = mi,
                    NodeId = nodeId,
                    ValueString = null,
                    DataTypeName = null,
                    Status = StatusCode.BadNodeIdUnknown,
                    SourceTimestamp = null,
                    ServerTimestamp = null
                });
            } catch { }
        } catch { }
    }

    /// <summary>会话重连时由 OnSessionReconnected 调用的内部重建。</summary>
    /// <remarks>
    /// 优先尝试 <c>GarlavexUa_Session_TransferSubscriptions</c>;
    /// 否则显式重建 Subscription + 重新添加缓存中的 MI 列表。
    /// </remarks>
    internal async Task<StatusCode> RecreateAsync()
    {
        // Runs on the thread pool so the blocking native calls stay off the caller, and the lock
        // keeps a second rebuild waiting until this one finishes.
        return await Task.Run(() =>
        {
            lock (_recreateLock)
            {
                // Captured before any change, for the transfer request and for the event text
                // showing old and new ids.
                var oldSubId  = SubscriptionId;

                // ---- 尝试 Transfer subscription (失败则回退到显式重建) ----
                try
                {
                    // A Good transfer keeps the existing handle, maps and cache untouched and does
                    // not raise Rebuilt. A non-Good status or any exception falls through to the
                    // explicit rebuild.
                    var tRc = TryTransferSubscription(oldSubId);
                    if (tRc == StatusCode.Good)
                    {
                        Session?.Events?.RaiseServerEvent(this, OpcUaEventCategory.SubscriptionRestored,
                            OpcUaEventSeverity.Info, $"sub={oldSubId}",
                            $"Transfer 恢复, MI 数量={_miCache.Count}");
                        return StatusCode.Good;
                    }
                }
                catch (NotImplementedException) { }
                catch { }

                // ---- 显式重建: 创建新 Subscription 句柄 ----
                StatusCode rc;
                uint newHandle;
                try { rc = CreateSubscriptionOnStack(out newHandle); }
                catch (Exception) { return StatusCode.Bad; }
                // On failure the old handle and cache remain as they were, so a later reconnect
                // can try again.
                if (rc != StatusCode.Good || newHandle == 0)
                    return rc != StatusCode.Good ? rc : StatusCode.Bad;

                // The old handle is released only after the new one exists.
                try { DLL.GarlavexUa_Subscription_Delete(Handle); } catch { }    // 释放旧句柄
                Handle = newHandle;
                SubscriptionId = newHandle & 0x0FFFFFFF;

                // ---- 重新添加缓存中的 MI ----
                int recovered = 0;
                int failed    = 0;
                // Snapshot, then clear: re-added items get new handles, and items that fail to
                // re-add end up in neither map.
                var specs = new List<MonitoredItemSpec>(_miCache.Values);
                _miCache.Clear();
                _itemsByHandle.Clear();
                foreach (var spec in specs)
                {
                    try
                    {
                        var mrc = AddMonitoredItemOnStack(spec, out var newMi);
                        if (mrc == StatusCode.Good && newMi != 0)
                        {
                            _itemsByHandle[newMi] = spec.NodeId;
                            // The cached spec's handle is updated to the new MI so later lookups
                            // by handle work.
                            _miCache[newMi] = spec with { ClientHandle = newMi };
                            if (spec.Mode != MonitoringMode.Reporting)
                            {
                                try { SetMode(newMi, spec.Mode); } catch { }
                            }
                            // Runs when the queue or discard flag differ from the defaults, or
                            // when a real interval was set. For example, an AddMany spec (-1,
                            // queue 1, discard true) skips this, while one revised to 200 ms is
                            // replayed.
                            if (spec.QueueSize != 1 || !spec.DiscardOldest ||
                                (spec.SamplingIntervalMs != -1 && spec.SamplingIntervalMs != 0))
                            {
                                try { ModifyItem(newMi, spec.SamplingIntervalMs, spec.QueueSize, spec.DiscardOldest); } catch { }
                            }
                            // Filter replay uses the same reflection lookup, and its result is
                            // ignored.
                            if (spec.FilterDef is DataChangeFilter filter)
                                TryApplyDataChangeFilterReflect(newMi, filter, out _);
                            recovered++;
                        }
                        else failed++;
                    }
                    catch { failed++; }
                }
                // Raised only after every cached item has been tried, so listeners see the final
                // handle set.
                try { Rebuilt?.Invoke(); } catch { }
                Session?.Events?.RaiseServerEvent(this, OpcUaEventCategory.SubscriptionRestored,
                    OpcUaEventSeverity.Info, $"sub={oldSubId}→{SubscriptionId}",
                    $"已重建 {recovered} 个 MI" + (failed > 0 ? $", 失败 {failed}" : ""));
                // Reports Good even when some items failed; the counts appear only in the event
                // text.
                return StatusCode.Good;
            }
        }).ConfigureAwait(false);
    }

    /// <summary>尝试调用 stack 的 TransferSubscriptions。不可用时抛出 NotImplementedException。</summary>
    private StatusCode TryTransferSubscription(uint oldSubId)
    {
        // A null session or a zero session handle returns at once without allocating.
        if (Session?.Handle == null || Session.Handle == 0)
            return StatusCode.BadServerNotConnected;
        if (oldSubId == 0) return StatusCode.BadSubscriptionIdInvalid;

        // One-element native arrays holding the single old id and its per-subscription status.
        IntPtr subArr  = Marshal.AllocHGlobal(4);
        IntPtr subStat = Marshal.AllocHGlobal(4);
        try
        {
            Marshal.WriteInt32(subArr, 0, (int)oldSubId);
            Marshal.WriteInt32(subStat, 0, 0);
            StatusCode rc;
            try
            {
                rc = (StatusCode)DLL.GarlavexUa_Session_TransferSubscriptions(
                    Session.Handle, subArr, 1, 1, subStat);
            }
            catch (EntryPointNotFoundException)
            { throw new NotImplementedException("TransferSubscriptions"); }
            catch (DllNotFoundException)
            { throw new NotImplementedException("TransferSubscriptions"); }
            // Call-level failure is returned as is; otherwise the per-subscription status decides,
            // and a not-implemented status also falls back.
            if (rc != StatusCode.Good) return rc;
            var st = (StatusCode)(uint)Marshal.ReadInt32(subStat, 0);
            if (st == StatusCode.GarlavexNotImplemented)
                throw new NotImplementedException("TransferSubscriptions");
            return st;
        }
        finally
        {
            Marshal.FreeHGlobal(subStat);
            Marshal.FreeHGlobal(subArr);
        }
    }

    /// <summary>
    /// Builds a config from the native defaults overridden with the stored settings and creates a
    /// new subscription on the current session. outHandle is 0 unless the native call sets it.
    /// </summary>
    private StatusCode CreateSubscriptionOnStack(out uint outHandle)
    {
        outHandle = 0;
        var cfg = new DLL.SubscriptionConfig();
        DLL.GarlavexUa_SubscriptionConfig_Init(ref cfg);
        cfg.publishing_interval_ms = PublishingIntervalMs;
        cfg.lifetime_count         = _lifetimeCount;
        cfg.max_keep_alive_count   = _maxKeepAliveCount;
        cfg.max_notifications      = _maxNotifications;
        cfg.priority               = _priority;
        // Publishing is always enabled on a rebuilt subscription, whatever PublishingEnabled last
        // set.
        cfg.publishing_enabled     = 1;
        // A null Session throws here, and RecreateAsync's catch turns that into Bad.
        return (StatusCode)DLL.GarlavexUa_Subscription_Create(Session!.Handle, ref cfg, out outHandle);
    }

    /// <summary>
    /// Adds the spec's node, attribute and sampling value under the current Handle with a fresh
    /// trampoline. The caller applies mode, queue and filter afterwards.
    /// </summary>
    private StatusCode AddMonitoredItemOnStack(MonitoredItemSpec spec, out uint outMi)
    {
        outMi = 0;
        // 重新创建并保留 trampoline delegate
        var cb = MakeTrampoline();
        _keepAlive.Add(cb);
        return (StatusCode)DLL.GarlavexUa_Subscription_AddNode(
            Handle, spec.NodeId, (int)spec.Attribute, spec.SamplingIntervalMs,
            cb, IntPtr.Zero, out outMi);
    }

    public void Dispose()
    {
        // Unhooked first so a reconnect arriving during disposal cannot start a rebuild.
        try { if (Session?.Events is not null) Session.Events.Reconnected -= OnSessionReconnected; } catch { }
        // Zeroing Handle makes a second Dispose a no-op.
        if (Handle != 0) { DLL.GarlavexUa_Subscription_Delete(Handle); Handle = 0; }
    }

    /// <summary>
    /// Snapshot of one item's settings for replay. FilterDef is typed object and is reapplied only
    /// when it holds a DataChangeFilter.
    /// </summary>
    private sealed record MonitoredItemSpec(
        uint ClientHandle,
        string NodeId,
        AttributeId Attribute,
        MonitoringMode Mode,
        double SamplingIntervalMs,
        uint QueueSize,
        bool DiscardOldest,
        object? FilterDef);
}
