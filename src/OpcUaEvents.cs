/*
 * Turns every session notice into up to two deliveries. First a typed EventArgs goes to its
 * dedicated event. Then an OpcUaEventEntry wrapping it goes through Raise, which always fires Any
 * and, for six node and server categories, one more category event. The internal Raise* methods
 * are the entry points for the session side, and Push lets user code put entries into the same
 * stream. Every handler call passes through SafeInvoke, which calls subscribers one at a time and
 * swallows their exceptions. Logging keeps a minimum level mirrored into the native library and
 * installs one native log callback the first time a managed handler subscribes.
 */
using System;

namespace FenleVo
{
    /// <summary>
    /// 会话层事件聚合器 - 把 Core 的几类事件统一成 .NET event.
    /// 原 Core 用函数指针 + user_data, 这里翻成 .NET 的 event 模式.
    /// </summary>
    public sealed class OpcUaEvents
    {
        /// <summary>会话状态变化 (连接/断开/重连)</summary>
        public event EventHandler<SessionStateChangedEventArgs>? StateChanged;
        /// <summary>连接成功</summary>
        public event EventHandler<ConnectionEventArgs>? Connected;
        /// <summary>连接断开</summary>
        public event EventHandler<ConnectionEventArgs>? Disconnected;
        /// <summary>重连中</summary>
        public event EventHandler<ConnectionEventArgs>? Reconnecting;
        /// <summary>重连成功</summary>
        public event EventHandler<ConnectionEventArgs>? Reconnected;
        /// <summary>保活 (通讯正常心跳)</summary>
        public event EventHandler<KeepAliveEventArgs>? KeepAlive;
        /// <summary>通讯错误</summary>
        public event EventHandler<CommunicationErrorEventArgs>? CommunicationError;
        /// <summary>订阅丢失 (服务端抛弃或超时)</summary>
        public event EventHandler<SubscriptionLostEventArgs>? SubscriptionLost;

        /// <summary>
        /// 统一事件 - 别的事件**也会**触发这个. UI 想要 "实时事件日志" 直接订阅这个就够了.
        /// </summary>
        public event EventHandler<OpcUaEventEntry>? Any;

        /// <summary>服务端报告节点已删除</summary>
        public event EventHandler<OpcUaEventEntry>? NodeRemoved;
        /// <summary>服务端报告节点访问被拒</summary>
        public event EventHandler<OpcUaEventEntry>? NodeAccessDenied;
        /// <summary>服务端报告节点类型变化</summary>
        public event EventHandler<OpcUaEventEntry>? NodeTypeChanged;
        /// <summary>会话丢失</summary>
        public event EventHandler<OpcUaEventEntry>? SessionLost;
        /// <summary>服务端报告 ServerStatus 变了</summary>
        public event EventHandler<OpcUaEventEntry>? ServerStateChanged;
        /// <summary>订阅成功重建</summary>
        public event EventHandler<OpcUaEventEntry>? SubscriptionRestored;
        /// <summary>
        /// StateChanged handlers run before the unified entry is raised, so Any subscribers always
        /// see the change after the typed listeners. Source is empty because a state change carries
        /// no endpoint, and the message is rendered as "old → new" from the two enum names.
        /// </summary>
        internal void RaiseStateChanged(object? sender, SessionState oldState, SessionState newState, StatusCode reason)
        {
            var a = new SessionStateChangedEventArgs { OldState = oldState, NewState = newState, Reason = reason };
            SafeInvoke(StateChanged, sender, a);
            Raise(sender, new OpcUaEventEntry
            {
                Category = OpcUaEventCategory.StateChanged,
                Severity = OpcUaEventSeverity.Info,
                Source = "",
                Message = $"{oldState} → {newState}",
                StatusCode = reason,
                Original = a,
            });
        }

        /// <summary>
        /// Only the entry replaces a null endpoint or msg with an empty string. The typed
        /// ConnectionEventArgs keeps the raw values, so a null msg still reaches Connected handlers
        /// as null.
        /// </summary>
        internal void RaiseConnected(object? sender, string endpoint, StatusCode st, string? msg = null)
        {
            var a = new ConnectionEventArgs { EndpointUrl = endpoint, StatusCode = st, Message = msg };
            SafeInvoke(Connected, sender, a);
            Raise(sender, new OpcUaEventEntry
            {
                Category = OpcUaEventCategory.Connected,
                Severity = OpcUaEventSeverity.Info,
                Source = endpoint ?? "",
                Message = msg ?? "",
                StatusCode = st,
                Original = a,
            });
        }

        internal void RaiseDisconnected(object? sender, string endpoint, StatusCode st, string? msg = null)
        {
            var a = new ConnectionEventArgs { EndpointUrl = endpoint, StatusCode = st, Message = msg };
            SafeInvoke(Disconnected, sender, a);
            // Severity follows the status: a Good status maps to Warn and any other code maps to
            // Error, so a disconnect carrying a bad status sorts above one reported as Good.
            var sev = st == StatusCode.Good ? OpcUaEventSeverity.Warn : OpcUaEventSeverity.Error;
            Raise(sender, new OpcUaEventEntry
            {
                Category = OpcUaEventCategory.Disconnected,
                Severity = sev,
                Source = endpoint ?? "",
                Message = msg ?? "",
                StatusCode = st,
                Original = a,
            });
        }

        /// <summary>
        /// Reconnecting takes no status parameter. The typed args leave StatusCode at its default,
        /// and the entry records Good with Warn severity.
        /// </summary>
        internal void RaiseReconnecting(object? sender, string endpoint, string? msg = null)
        {
            var a = new ConnectionEventArgs { EndpointUrl = endpoint, Message = msg };
            SafeInvoke(Reconnecting, sender, a);
            Raise(sender, new OpcUaEventEntry
            {
                Category = OpcUaEventCategory.Reconnecting,
                Severity = OpcUaEventSeverity.Warn,
                Source = endpoint ?? "",
                Message = msg ?? "",
                StatusCode = StatusCode.Good,
                Original = a,
            });
        }

        /// <summary>
        /// Reconnected always reports Good with an empty message. Only the endpoint varies between
        /// calls.
        /// </summary>
        internal void RaiseReconnected(object? sender, string endpoint)
        {
            var a = new ConnectionEventArgs { EndpointUrl = endpoint, StatusCode = StatusCode.Good };
            SafeInvoke(Reconnected, sender, a);
            Raise(sender, new OpcUaEventEntry
            {
                Category = OpcUaEventCategory.Reconnected,
                Severity = OpcUaEventSeverity.Info,
                Source = endpoint ?? "",
                Message = "",
                StatusCode = StatusCode.Good,
                Original = a,
            });
        }

        /// <summary>
        /// The message formats only the time of day of serverTime, so the date part is dropped. The
        /// full value stays available in Original.ServerTimeUtc.
        /// </summary>
        internal void RaiseKeepAlive(object? sender, DateTime serverTime, StatusCode serverStatus)
        {
            var a = new KeepAliveEventArgs { ServerTimeUtc = serverTime, ServerStatus = serverStatus };
            SafeInvoke(KeepAlive, sender, a);
            Raise(sender, new OpcUaEventEntry
            {
                Category = OpcUaEventCategory.KeepAlive,
                Severity = OpcUaEventSeverity.Trace, // 高频事件, 默认抑制日志
                Source = "",
                Message = $"服务器时间={serverTime:HH:mm:ss}",
                StatusCode = serverStatus,
                Original = a,
            });
        }

        /// <summary>
        /// The caller's category string is reused as the entry Source, so Any subscribers can group
        /// errors by it.
        /// </summary>
        internal void RaiseCommunicationError(object? sender, StatusCode st, string cat, string msg)
        {
            var a = new CommunicationErrorEventArgs { StatusCode = st, Category = cat, Message = msg };
            SafeInvoke(CommunicationError, sender, a);
            Raise(sender, new OpcUaEventEntry
            {
                Category = OpcUaEventCategory.CommunicationError,
                Severity = OpcUaEventSeverity.Error,
                Source = cat ?? "",
                Message = msg ?? "",
                StatusCode = st,
                Original = a,
            });
        }

        /// <summary>
        /// subId is written both into the Source text (for example 7 gives "sub=7") and into the
        /// numeric SubscriptionId field, so consumers can filter without parsing. The message text
        /// switches on willReconnect.
        /// </summary>
        internal void RaiseSubscriptionLost(object? sender, uint subId, StatusCode reason, bool willReconnect)
        {
            var a = new SubscriptionLostEventArgs { SubscriptionId = subId, Reason = reason, WillReconnect = willReconnect };
            SafeInvoke(SubscriptionLost, sender, a);
            Raise(sender, new OpcUaEventEntry
            {
                Category = OpcUaEventCategory.SubscriptionLost,
                Severity = OpcUaEventSeverity.Error,
                Source = $"sub={subId}",
                Message = willReconnect ? "服务端抛弃, 即将重建" : "服务端抛弃",
                StatusCode = reason,
                SubscriptionId = subId,
                Original = a,
            });
        }

        /// <summary>
        /// No dedicated data-change event exists and no typed args are built. These entries reach
        /// only Any, with Original left unset and the node id kept both as Source and NodeId.
        /// </summary>
        internal void RaiseDataChange(object? sender, string nodeId, string valueStr, StatusCode st)
        {
            // 大量数据变更通知 severity=Trace, 默认过滤
            Raise(sender, new OpcUaEventEntry
            {
                Category = OpcUaEventCategory.DataChange,
                Severity = OpcUaEventSeverity.Trace,
                Source = nodeId ?? "",
                Message = valueStr ?? "",
                StatusCode = st,
                NodeId = nodeId,
            });
        }

        /// <summary>
        /// The category passed in decides the routing in Raise. For example, NodeRemoved reaches
        /// both Any and NodeRemoved, while a category outside the six switch cases reaches Any
        /// alone.
        /// </summary>
        internal void RaiseServerEvent(object? sender, OpcUaEventCategory cat, OpcUaEventSeverity sev, string? source, string? msg, StatusCode st = StatusCode.Good)
        {
            Raise(sender, new OpcUaEventEntry
            {
                Category = cat,
                Severity = sev,
                Source = source ?? "",
                Message = msg ?? "",
                StatusCode = st,
            });
        }

        /// <summary>用户层主动推一条事件</summary>
        public void Push(OpcUaEventCategory cat, OpcUaEventSeverity sev, string source, string detail,
                         string? nodeId = null, uint subId = 0, uint miId = 0, StatusCode sc = StatusCode.Good)
        {
            // Null source or detail become empty strings. subId and miId default to 0 when the
            // caller has nothing to attach.
            var entry = new OpcUaEventEntry
            {
                Category = cat,
                Severity = sev,
                Source = source ?? "",
                Message = detail ?? "",
                StatusCode = sc,
                NodeId = nodeId,
                SubscriptionId = subId,
                MonitoredItemId = miId,
            };
            // The sender is this events instance itself, unlike the internal Raise* methods, which
            // pass along whatever sender their caller supplied.
            Raise(this, entry);
        }

        /// <summary>业务层便捷重载 - 推一条 Info / Warn / Error</summary>
        public void Push(OpcUaEventCategory cat, OpcUaEventSeverity sev, string source, string detail)
        {
            // The call has exactly four arguments, so overload resolution picks this overload over
            // the one with optional parameters. It forwards the same defaults, so both produce an
            // identical entry.
            Push(cat, sev, source, detail, null, 0, 0, StatusCode.Good);
        }

        /// <summary>
        /// 核心分发 - 先派到 Any, 然后按 category 派到专用事件.
        /// </summary>
        private void Raise(object? sender, OpcUaEventEntry entry)
        {
            // Any fires first for every category. Categories such as Connected or KeepAlive then
            // match no case below, because their typed events were already raised by the calling
            // Raise* method.
            SafeInvoke(Any, sender, entry);

            switch (entry.Category)
            {
                case OpcUaEventCategory.NodeRemoved:         SafeInvoke(NodeRemoved, sender, entry); break;
                case OpcUaEventCategory.NodeAccessDenied:    SafeInvoke(NodeAccessDenied, sender, entry); break;
                case OpcUaEventCategory.NodeTypeChanged:     SafeInvoke(NodeTypeChanged, sender, entry); break;
                case OpcUaEventCategory.SessionLost:         SafeInvoke(SessionLost, sender, entry); break;
                case OpcUaEventCategory.ServerStateChanged:  SafeInvoke(ServerStateChanged, sender, entry); break;
                case OpcUaEventCategory.SubscriptionRestored:SafeInvoke(SubscriptionRestored, sender, entry); break;
            }
        }

        /// <summary>所有事件统一走这个 - 包住 try/catch 防止第三方订阅者吐异常把 Core 也带挂</summary>
        private static void SafeInvoke<T>(EventHandler<T>? h, object? sender, T args) where T : EventArgs
        {
            // With no subscribers the delegate is null and nothing runs. The EventArgs constraint
            // means OpcUaEventEntry must derive from EventArgs to be passed through here.
            if (h == null) return;
            // Splitting the multicast delegate gives each subscriber its own try/catch. Invoking h
            // directly would stop at the first handler that throws and skip every handler after
            // it.
            foreach (var x in h.GetInvocationList())
            {
                try { ((EventHandler<T>)x).Invoke(sender, args); }
                catch { /* 监听器异常吞掉, 不让一个坏订阅者影响全局 */ }
            }
        }
    }

    /// <summary>SDK 日志输出</summary>
    public static class Logging
    {
        /// <summary>
        /// Starts at Info. The getter returns this cached value rather than querying the native
        /// side.
        /// </summary>
        private static OpcUaEventSeverity _minLevel = OpcUaEventSeverity.Info;

        /// <summary>SDK 内部日志级别(低于该级别不输出)</summary>
        public static OpcUaEventSeverity MinimumLevel
        {
            get => _minLevel;
            set
            {
                _minLevel = value;
                // The level crosses to the native side as its integer enum value, so OpcUaEventSeverity
                // numbering has to line up with what DLL.GarlavexUa_SetLogLevel receives.
                DLL.GarlavexUa_SetLogLevel((int)value);
            }
        }

        /// <summary>收到日志时触发(level, category, message)</summary>
        public static event Action<OpcUaEventSeverity, string, string>? OnMessage
        {
            add
            {
                // The native callback is installed only on the first subscription, and later adds
                // just extend _event. Removing handlers never uninstalls it; with no handlers
                // left, the trampoline's null-conditional invoke does nothing.
                if (_trampoline == null)
                {
                    _trampoline = (lvl, cat, msg, _) =>
                    {
                        // The native level is cast straight to OpcUaEventSeverity, a null category becomes
                        // "-" and a null message becomes "". The fourth user-data argument is
                        // ignored, and any exception from a managed handler is swallowed so none
                        // escapes back into the native callback.
                        try { _event?.Invoke((OpcUaEventSeverity)lvl, cat ?? "-", msg ?? ""); } catch { }
                    };
                    // The same delegate instance that is stored in _trampoline is handed to native
                    // code, with no user data.
                    DLL.GarlavexUa_SetLogCallback(_trampoline, IntPtr.Zero);
                }
                _event += value;
            }
            remove
            {
                _event -= value;
            }
        }

        /// <summary>
        /// The delegate stays referenced from a static field so the garbage collector cannot
        /// reclaim it while native code still holds a pointer to it.
        /// </summary>
        private static DLL.LogCallback? _trampoline;
        private static event Action<OpcUaEventSeverity, string, string>? _event;
    }
}
