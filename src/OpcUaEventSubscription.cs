/*
 * Wraps a native event monitored item that hangs off a container subscription, and turns each
 * native event callback into an EventArrived event plus a categorized entry on the session's
 * Events stream. A container must be attached first. Subscribe then deletes any previous item,
 * adds a new one with a cached callback delegate, and tries to apply a custom select-clause filter
 * through whichever native setter reflection finds. The target node id and filter are cached so
 * that, when the container raises Rebuilt, RecreateAsync can add the item again on the container's
 * new handle. Subscribe's delete-and-add step and RecreateAsync hold the same lock, so the two
 * cannot interleave.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace FenleVo
{
    /// <summary>OpcUaEventSubscription.EventArrived 参数 — 暴露 5 个 GarlavexUaEvent 字段。</summary>
    public sealed class EventArrivedEventArgs : EventArgs
    {
        public ushort Severity { get; internal set; }
        public string Message { get; internal set; }
        public string SourceName { get; internal set; }
        /// <summary>
        /// Null when the native time value is zero or negative; otherwise it is read as a UTC file
        /// time.
        /// </summary>
        public DateTime? Time { get; internal set; }
        public string EventType { get; internal set; }
    }

    /// <summary>
    /// Event Subscription 的受管封装 — 包装一个 Container OpcUaSubscription
    /// 与其下挂的 Event MonitoredItem, 暴露 EventArrived 事件。
    /// <para>持有容器 subscription 防止被 GC; 事件触发时调用回调并向
    /// 上派发到 <see cref="GarlavexOpcUa.Events"/>。
    /// 当连接重连后容器 sub 被 Transfer, MonitoredItem 随之迁移(队列保留), 无需处理;
    /// 容器被重建(新句柄)时旧 MI 随旧 sub 消亡 — 容器重建完成后经其 Rebuilt 事件
    /// 触发 RecreateAsync, 在新句柄上重新注册。</para>
    /// </summary>
    public sealed class OpcUaEventSubscription : IDisposable
    {
        /// <summary>
        /// Used only to forward entries to Session.Events; every use is null-conditional, so a null
        /// session just drops those entries.
        /// </summary>
        internal GarlavexOpcUa Session { get; }
        internal uint Handle { get; private set; }
        private OpcUaSubscription _container; // 用户或库构造的容器 sub
        private bool _ownsContainer;          // true=Dispose 时一起 Dispose 容器
        private uint _monitoredItemHandle;    // 当前活的 Event MI handle
        private DLL.OnEvent _keepAlive;       // 保活 native 函数指针
        private string _eventTargetNodeId;    // 缓存用于重连 re-add
        private object _eventFilterDef;       // 缓存自定义 filter 元数据 (EventFilter)
        private readonly object _recreateLock = new object();

        /// <summary>当前 Event MonitoredItem 的 id (容器重建后随 re-add 更新), 供 ConditionRefresh2 使用。</summary>
        public uint MonitoredItemId => _monitoredItemHandle;

        /// <summary>定义事件触发时的回调。原生层会在线程池回调。</summary>
        public event EventHandler<EventArrivedEventArgs> EventArrived;

        /// <summary>
        /// The object is unusable until AttachContainerSubscription supplies a container, because
        /// Subscribe throws while _container is null.
        /// </summary>
        internal OpcUaEventSubscription(GarlavexOpcUa session, uint handle)
        {
            Session = session;
            Handle = handle;
        }

        /// <summary>
        /// Hooks Rebuilt on the given container. With owns left at true, Dispose disposes the
        /// container instead of deleting only the item.
        /// </summary>
        internal void AttachContainerSubscription(OpcUaSubscription c, bool owns = true)
        {
            _container = c;
            _ownsContainer = owns;
            // 订阅容器的 Rebuilt: 容器重建后本类的 MonitoredItem 已随旧 sub 失效, 需 re-add 恢复。
            c.Rebuilt += OnContainerRebuilt;
        }

        /// <summary>
        /// Subscribe reuses a delegate stored here instead of building a new one, so the same
        /// instance keeps reaching native code.
        /// </summary>
        internal void KeepAlive(DLL.OnEvent cb) { _keepAlive = cb; }
        internal void SetMonitoredItemHandle(uint mi) { _monitoredItemHandle = mi; }
        /// <summary>
        /// RecreateAsync reads both values; it gives up when the target is empty and reapplies the
        /// filter only when it is an EventFilter with clauses.
        /// </summary>
        internal void SetEventSpec(string targetNodeId, object filterDef = null)
        {
            _eventTargetNodeId = targetNodeId;
            _eventFilterDef = filterDef;
        }

        /// <summary>
        /// 分层实现自定义 EventFilter:
        ///   L0: 删除旧 Event MI (若存在), 重新创建
        ///       — 保证旧 MI 被清除, 避免多次 Subscribe 后 stale MI 持续累积触发无用回调。
        ///   L1: 反射探测 DLL 中可能存在的 MonitoredItem.SetEventFilter /
        ///       Subscription.SetEventFilter / MonitoredItem.SetSelectClauses 等候选 API,
        ///       若找不到候选 API 或调用失败, 在 Diagnostic 通道记录原因。
        /// </summary>
        public void Subscribe(string objectNodeId, EventFilter filter)
        {
            if (string.IsNullOrEmpty(objectNodeId)) throw new ArgumentNullException(nameof(objectNodeId));
            if (_container == null) throw new InvalidOperationException(
                "OpcUaEventSubscription 未 Attach 容器 OpcUaSubscription, 请先用 GarlavexOpcUa.SubscribeEvents 创建");

            // The delegate handed to native code must stay referenced after this method returns,
            // so a new one is built only once and then kept in _keepAlive.
            var cb = _keepAlive;
            if (cb == null)
            {
                cb = (uint subHandle, uint itemHandle, nint evPtr, nint ctx) =>
                {
                    try
                    {
                        if (evPtr == nint.Zero) return;
                        var ev = Marshal.PtrToStructure<DLL.GarlavexUaEvent>(evPtr);
                        var args = new EventArrivedEventArgs
                        {
                            Severity = ev.severity,
                            Message = ev.message != nint.Zero ? Marshal.PtrToStringUTF8(ev.message) : null,
                            SourceName = ev.source_name != nint.Zero ? Marshal.PtrToStringUTF8(ev.source_name) : null,
                            Time = ev.time > 0 ? DateTime.FromFileTimeUtc(ev.time) : null,
                            EventType = ev.event_type != nint.Zero ? Marshal.PtrToStringUTF8(ev.event_type) : null,
                        };
                        RaiseEvent(args);
                    }
                    catch { }
                };
                _keepAlive = cb;
            }

            // ─── L0: 始终删除旧 MI 重新创建 (与容器重建后的 RecreateAsync 互斥) ───
            uint mi;
            lock (_recreateLock)
            {
                // An id of 0 means no live item, so the first Subscribe skips the delete.
                if (_monitoredItemHandle != 0)
                {
                    try { DLL.GarlavexUa_MonitoredItem_Delete(_container.Handle, _monitoredItemHandle); } catch { }
                    _monitoredItemHandle = 0;
                }

                StatusCode st = (StatusCode)DLL.GarlavexUa_Subscription_AddEventItem(
                    _container.Handle, objectNodeId, cb, nint.Zero, out mi);
                // On failure the old item is already gone and _monitoredItemHandle stays 0, while
                // the cached target and filter keep their earlier values.
                if (st != StatusCode.Good)
                    throw new OpcUaException($"AddEventItem '{objectNodeId}' failed", st);
                _monitoredItemHandle = mi;
                // Caches the target and filter for a later RecreateAsync after the container is
                // rebuilt.
                SetEventSpec(objectNodeId, filter);
            }

            // ─── L1: 反射探测 + 尝试应用自定义 filter ───
            if (filter != null && filter.SelectClauses != null && filter.SelectClauses.Length > 0)
            {
                // Runs outside the lock, using the id that was just added. A failed filter leaves
                // the item delivering the default fields.
                if (!TryApplyEventFilterReflect(mi, filter, out string detail))
                {
                    // L0 已删除旧 MI 并重建, 即使 filter 不生效至少 MI 状态干净。
                    try
                    {
                        Session?.Events?.RaiseServerEvent(this, OpcUaEventCategory.Diagnostic,
                            OpcUaEventSeverity.Info,
                            objectNodeId,
                            $"Stack 不支持自定义 EventFilter ({detail}), 已回退到默认 5 字段",
                            StatusCode.Good);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Tries the candidate names in order. The first one that exists with a usable parameter
        /// count is invoked, and its result alone decides the outcome; a count mismatch moves on to
        /// the next name.
        /// </summary>
        private bool TryApplyEventFilterReflect(uint mi, EventFilter filter, out string detail)
        {
            detail = "";
            try
            {
                var dllType = typeof(DLL);

                string[] candidates =
                {
                    "GarlavexUa_MonitoredItem_SetEventFilter",
                    "GarlavexUa_MonitoredItem_SetSelectClauses",
                    "GarlavexUa_Subscription_SetEventFilter",
                };
                foreach (var methodName in candidates)
                {
                    var m = dllType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
                    if (m == null) continue;

                    // 尝试构造 3+ 参数调用: (handle, mi, filterJson) 或 (handle, mi, filterJson, len)
                    string json = SerializeSelectClauses(filter);
                    var ps = m.GetParameters();
                    object[] callArgs;
                    // Three parameters take (container handle, item id, JSON); four parameters add
                    // the JSON character count.
                    if (ps.Length == 3 && ps[2].ParameterType == typeof(string))
                        callArgs = new object[] { _container.Handle, mi, json };
                    else if (ps.Length == 4)
                    {
                        callArgs = new object[] { _container.Handle, mi, json, json?.Length ?? 0 };
                    }
                    else
                    {
                        detail = $"{methodName} 参数个数={ps.Length} 不匹配预期";
                        continue;
                    }

                    try
                    {
                        object ret = m.Invoke(null, callArgs);
                        // A zero return counts as success; any other value is reported as a
                        // StatusCode. For example, a return of 0 gives "<name> OK" and true.
                        uint result = ret is uint u ? u : Convert.ToUInt32(ret);
                        if (result == 0)
                        {
                            detail = $"{methodName} OK";
                            return true;
                        }
                        detail = $"{methodName} → {(StatusCode)result}";
                        return false;
                    }
                    catch (TargetInvocationException ex)
                    {
                        detail = $"{methodName} 调用异常: {ex.InnerException?.GetType().Name}";
                        return false;
                    }
                }
                // Reached when no candidate exists or every one found had an unexpected parameter
                // count; this text then replaces any mismatch detail.
                detail = "DLL 中未找到 SetEventFilter/SetSelectClauses 等候选方法";
                return false;
            }
            catch (Exception ex)
            {
                // Also catches failures from Invoke other than TargetInvocationException, such as
                // argument conversion errors.
                detail = $"反射异常: {ex.GetType().Name}";
                return false;
            }
        }

        /// <summary>把 SelectClauses 序列化成 JSON-lite 文本供原生层解析。</summary>
        private static string SerializeSelectClauses(EventFilter filter)
        {
            // A null filter or clause array serializes as an empty array.
            if (filter == null || filter.SelectClauses == null) return "[]";
            var sb = new StringBuilder("[");
            for (int i = 0; i < filter.SelectClauses.Length; i++)
            {
                var c = filter.SelectClauses[i];
                if (i > 0) sb.Append(',');
                sb.Append("{");
                // A clause with TypeDefinitionId null, AttributeId 5, BrowsePath {"Severity"} and
                // no IndexRange becomes
                // {"typeDefinition":"i=2041","attributeId":5,"browsePath":["Severity"]}.
                sb.Append("\"typeDefinition\":\"").Append(JsonText(c.TypeDefinitionId ?? "i=2041")).Append("\",");
                sb.Append("\"attributeId\":").Append((int)c.AttributeId).Append(',');
                sb.Append("\"browsePath\":[");
                if (c.BrowsePath != null)
                    for (int j = 0; j < c.BrowsePath.Length; j++)
                    {
                        if (j > 0) sb.Append(',');
                        // Null path elements are written as empty strings, so positions in the
                        // path are kept.
                        sb.Append('"').Append(JsonText(c.BrowsePath[j] ?? "")).Append('"');
                    }
                sb.Append(']');
                // The indexRange key appears only when a range is given.
                if (!string.IsNullOrEmpty(c.IndexRange))
                    sb.Append(",\"indexRange\":\"").Append(JsonText(c.IndexRange)).Append('"');
                sb.Append('}');
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>JSON 字符串内容的转义 (反斜杠、引号)。</summary>
        private static string JsonText(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

        /// <summary>
        /// An exception from an EventArrived handler leaves this method before the session dispatch
        /// below runs. On the native callback path it is then swallowed by the callback's catch.
        /// </summary>
        internal void RaiseEvent(EventArrivedEventArgs a)
        {
            EventArrived?.Invoke(this, a);
            // 同时向 Session.Events 分发一条 ServerEvent / Alarm (根据 Severity)
            try
            {
                // Severity 900 gives Alarm with Error, 650 gives Alarm with Warn, and 200 gives
                // ServerEvent with Info.
                var cat = a.Severity >= 500 ? OpcUaEventCategory.Alarm : OpcUaEventCategory.ServerEvent;
                var sev = a.Severity >= 800 ? OpcUaEventSeverity.Error :
                          (a.Severity >= 500 ? OpcUaEventSeverity.Warn : OpcUaEventSeverity.Info);
                // Falls back from SourceName to EventType, and then to an empty string.
                var src = !string.IsNullOrEmpty(a.SourceName) ? a.SourceName : a.EventType ?? "";
                // Severity 650 with a null Message gives "sev=650"; Trim removes the trailing
                // space.
                string msg = $"sev={a.Severity} {a.Message ?? ""}".Trim();
                Session?.Events?.RaiseServerEvent(this, cat, sev, src, msg, StatusCode.Good);
            }
            catch { /* 事件向上传播失败不影响业务事件分发 */ }
        }

        /// <summary>
        /// Handles the container's Rebuilt event. Because the method is async void, the catch stops
        /// exceptions from escaping onto the thread pool, and a non-Good result adds one more
        /// SubscriptionLost entry after the ones RecreateAsync raises.
        /// </summary>
        private async void OnContainerRebuilt()
        {
            try
            {
                StatusCode st = await RecreateAsync().ConfigureAwait(false);
                if (st != StatusCode.Good)
                    Session?.Events?.RaiseServerEvent(this, OpcUaEventCategory.SubscriptionLost,
                        OpcUaEventSeverity.Error, $"sub={_container?.SubscriptionId ?? 0}",
                        $"Event MI 重建失败: {st}", st);
            }
            catch { }
        }

        /// <summary>容器 sub 被重建(旧 MI 已随旧 sub 失效)后调用,
        /// 在容器的新句柄上重新注册 Event MonitoredItem; 旧 id 不在新句柄上删除。</summary>
        internal async Task<StatusCode> RecreateAsync()
        {
            // 使用 Task.Run 避免阻塞当前线程
            return await Task.Run(() =>
            {
                lock (_recreateLock)
                {
                    // Dispose sets _container to null, so a Rebuilt arriving afterwards returns
                    // Bad here.
                    if (_container == null)
                        return StatusCode.Bad;
                    if (string.IsNullOrEmpty(_eventTargetNodeId))
                    {
                        Session?.Events?.RaiseServerEvent(this, OpcUaEventCategory.SubscriptionLost,
                            OpcUaEventSeverity.Warn, $"sub={_container.SubscriptionId}",
                            "Event MI 缺少缓存的 targetNodeId, 无法自动重建", StatusCode.Good);
                        return StatusCode.Bad;
                    }
                    // The old id is kept only for the restored message. It is cleared before the
                    // add, so any failure below leaves the id at 0.
                    uint oldMi = _monitoredItemHandle;
                    _monitoredItemHandle = 0;

                    // With no callback delegate, no Subscribe has run and no item can be added.
                    if (_keepAlive == null)
                        return StatusCode.Bad;

                    try
                    {
                        StatusCode st = (StatusCode)DLL.GarlavexUa_Subscription_AddEventItem(
                            _container.Handle, _eventTargetNodeId, _keepAlive, IntPtr.Zero, out uint newMi);
                        if (st == StatusCode.Good)
                        {
                            _monitoredItemHandle = newMi;
                            // The filter result is discarded; the item stays registered even when
                            // no setter applies.
                            if (_eventFilterDef is EventFilter f && f.SelectClauses is { Length: > 0 })
                                TryApplyEventFilterReflect(newMi, f, out _);
                            Session?.Events?.RaiseServerEvent(this, OpcUaEventCategory.SubscriptionRestored,
                                OpcUaEventSeverity.Info, $"sub={_container.SubscriptionId}",
                                $"Event MI 已重建: {_eventTargetNodeId} (oldMi={oldMi}→newMi={newMi})",
                                StatusCode.Good);
                        }
                        else
                        {
                            Session?.Events?.RaiseServerEvent(this, OpcUaEventCategory.SubscriptionLost,
                                OpcUaEventSeverity.Error, $"sub={_container.SubscriptionId}",
                                $"AddEventItem 重建失败: {st}", st);
                        }
                        // Returned to OnContainerRebuilt, which reports any non-Good status again.
                        return st;
                    }
                    catch (Exception)
                    {
                        // An exception here leaves _monitoredItemHandle at 0 and raises no entry
                        // from this method.
                        return StatusCode.Bad;
                    }
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// The Rebuilt handler is removed first, so a later rebuild cannot re-add an item. An owned
        /// container is disposed whole; otherwise only this object's item is deleted from it.
        /// </summary>
        public void Dispose()
        {
            // 取消容器 Rebuilt 订阅, 防止已 Dispose 的对象仍收到事件
            if (_container != null) _container.Rebuilt -= OnContainerRebuilt;

            // 无论托管容器 sub 是否 owned, 至少删除 MI。
            if (_ownsContainer)
            {
                try { _container?.Dispose(); } catch { }
            }
            else
            {
                try { if (_container != null && _monitoredItemHandle != 0) DLL.GarlavexUa_MonitoredItem_Delete(_container.Handle, _monitoredItemHandle); } catch { }
            }
            _container = null;
            // With _container null, a later Subscribe throws InvalidOperationException.
            Handle = 0;
        }
    }
}
