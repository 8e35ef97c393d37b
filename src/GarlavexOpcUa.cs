/*
 * Wraps one native OPC UA client session in a disposable managed class. The constructor copies the
 * endpoint, security and credential strings into unmanaged UTF-8 memory and creates a native
 * session handle. It also registers a state callback that turns native state changes into events
 * on Events. Connect opens the session, turns on background publishing and starts a periodic
 * keep-alive read. Read, Write, Browse, Call and ReadHistory run through RetryOnSessionFault,
 * which reconnects once on session-level faults. The other operations build unmanaged argument
 * buffers, call the native library, copy or wrap the results, and free their buffers in finally
 * blocks. A static reference count initializes the native stack for the first instance and shuts
 * it down when the last instance is disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace FenleVo
{
    /// <summary>
    /// OPC UA 客户端会话。Handle 为 native 会话句柄。
    /// 通过构造函数传入服务器 URL、安全等级、用户名密码。
    /// </summary>
    public sealed class GarlavexOpcUa : IDisposable
    {
        // ===================== 报警与条件 =====================

        private const string NID_Acknowledge        = "i=9111";
        /// <summary>
        /// Standard condition, refresh and shelving method NodeIds. Condition methods are invoked
        /// on the condition node the caller passes in. Both refresh methods are invoked on
        /// NID_ServerObject. Shelving methods are invoked on the shelving-state node.
        /// NID_ServerObject is also the default event target in SubscribeEvents.
        /// </summary>
        private const string NID_Confirm            = "i=9113";
        private const string NID_AddComment         = "i=9029";
        private const string NID_EnableCondition    = "i=9027";
        private const string NID_DisableCondition   = "i=9028";
        private const string NID_ConditionRefresh   = "i=3875";
        private const string NID_ConditionRefresh2  = "i=12912";
        private const string NID_ServerObject       = "i=2253";
        private const string NID_OneShotShelve      = "i=9212";
        private const string NID_TimedShelve        = "i=9213";
        private const string NID_Unshelve           = "i=9211";

        /// <summary>
        /// Raw status codes cast to StatusCode. BadInvalidArgument is returned by the alarm
        /// argument checks. BadSecureChannelClosed is one of the codes IsSessionFault treats as a
        /// lost session. BadInternalError is what CallMethodAsStatus and the Safe wrappers return
        /// for exceptions other than OpcUaException.
        /// </summary>
        private const uint SC_BadInvalidArgument      = 0x80AB0000u;
        private const uint SC_BadSecureChannelClosed  = 0x80860000u;
        private const uint SC_BadInternalError        = 0x80020000u;

        /// <summary>调用方法并只返回状态码；输出参数会被释放。</summary>
        private StatusCode CallMethodAsStatus(string objectNodeId, string methodNodeId, params Variant[] inputs)
        {
            // Declared outside the try so the finally block can dispose whatever outputs the
            // method returned, even though the caller only receives a status.
            IReadOnlyList<Variant> outputs = null;
            try
            {
                // Call validates the NodeIds and may reconnect once through RetryOnSessionFault. A
                // transport failure or a non-zero method result surfaces here as an
                // OpcUaException, and its StatusCode becomes the return value.
                outputs = Call(objectNodeId, methodNodeId, inputs);
                // The Good result is chosen before the finally block runs, so the output Variants
                // are always disposed before the caller sees the status.
                return StatusCode.Good;
            }
            catch (OpcUaException ex) { return ex.StatusCode; }
            catch { return (StatusCode)SC_BadInternalError; }
            finally
            {
                if (outputs != null)
                {
                    foreach (var o in outputs)
                    {
                        // Each dispose is wrapped on its own, so one failing output neither stops
                        // the rest from being released nor replaces the status already chosen.
                        try { o?.Dispose(); } catch { }
                    }
                }
            }
        }

        /// <summary>把 EventId 字节放入 ByteString Variant (EventId 的标准类型)。</summary>
        private static Variant BuildEventIdVariant(byte[] eventId)
        {
            var v = new Variant();
            // A null array becomes an empty ByteString. The three callers reject a null eventId
            // before reaching here, so in practice the bytes are always the caller's.
            v.ByteString = eventId ?? Array.Empty<byte>();
            return v;
        }

        private static Variant BuildLocalizedTextVariant(string text, string locale = "en")
        {
            var v = new Variant();
            // A null locale falls back to "en" and null text becomes an empty string, so the
            // method always receives a valid LocalizedText argument.
            v.SetLocalizedText(locale ?? "en", text ?? string.Empty);
            return v;
        }

        /// <summary>确认（Acknowledge）报警。</summary>
        public StatusCode Acknowledge(string conditionId, byte[] eventId, string comment = "")
        {
            // Invalid arguments come back as BadInvalidArgument rather than an exception, matching
            // the status-only style of these helpers. An empty eventId array is still accepted.
            if (string.IsNullOrEmpty(conditionId)) return (StatusCode)SC_BadInvalidArgument;
            if (eventId == null) return (StatusCode)SC_BadInvalidArgument;
            // The using declarations release both argument Variants when the method returns, after
            // CallMethodAsStatus has finished with their handles. The EventId goes first and the
            // comment second, which is the argument order the call passes on.
            using var eventIdArg = BuildEventIdVariant(eventId);
            using var commentArg = BuildLocalizedTextVariant(comment, "en");
            return CallMethodAsStatus(conditionId, NID_Acknowledge, eventIdArg, commentArg);
        }

        /// <summary>复核（Confirm）报警。</summary>
        public StatusCode Confirm(string conditionId, byte[] eventId, string comment = "")
        {
            // Same checks and argument order as Acknowledge; only the method NodeId differs.
            if (string.IsNullOrEmpty(conditionId)) return (StatusCode)SC_BadInvalidArgument;
            if (eventId == null) return (StatusCode)SC_BadInvalidArgument;
            using var eventIdArg = BuildEventIdVariant(eventId);
            using var commentArg = BuildLocalizedTextVariant(comment, "en");
            return CallMethodAsStatus(conditionId, NID_Confirm, eventIdArg, commentArg);
        }

        /// <summary>为条件添加注释。</summary>
        public StatusCode AddComment(string conditionId, byte[] eventId, string comment)
        {
            if (string.IsNullOrEmpty(conditionId)) return (StatusCode)SC_BadInvalidArgument;
            if (eventId == null) return (StatusCode)SC_BadInvalidArgument;
            // A null comment is normalized here, so AddComment always sends a LocalizedText,
            // possibly an empty one.
            if (comment == null) comment = string.Empty;
            using var eventIdArg = BuildEventIdVariant(eventId);
            using var commentArg = BuildLocalizedTextVariant(comment, "en");
            return CallMethodAsStatus(conditionId, NID_AddComment, eventIdArg, commentArg);
        }

        /// <summary>启用条件。</summary>
        public StatusCode EnableCondition(string conditionId)
        {
            if (string.IsNullOrEmpty(conditionId)) return (StatusCode)SC_BadInvalidArgument;
            // An empty params array gives CallCore an input count of 0, so no input pointer array
            // is allocated and the native call receives a null input array.
            return CallMethodAsStatus(conditionId, NID_EnableCondition, Array.Empty<Variant>());
        }

        /// <summary>禁用条件。</summary>
        public StatusCode DisableCondition(string conditionId)
        {
            if (string.IsNullOrEmpty(conditionId)) return (StatusCode)SC_BadInvalidArgument;
            return CallMethodAsStatus(conditionId, NID_DisableCondition, Array.Empty<Variant>());
        }

        /// <summary>请求服务器对指定订阅重发当前条件状态。</summary>
        public StatusCode ConditionRefresh(uint subscriptionId)
        {
            // The subscription id is not validated; 0 or an unknown id is sent as is, and the
            // server's rejection comes back as the returned status.
            using var subArg = new Variant();
            subArg.UInt32 = subscriptionId;
            // The refresh method lives on the Server object, not on a condition, which is why
            // NID_ServerObject is the object node here.
            return CallMethodAsStatus(NID_ServerObject, NID_ConditionRefresh, subArg);
        }

        /// <summary>请求服务器对指定监控项重发当前条件状态。</summary>
        public StatusCode ConditionRefresh2(uint subscriptionId, uint monitoredItemId)
        {
            using var subArg = new Variant();
            using var miArg = new Variant();
            subArg.UInt32 = subscriptionId;
            miArg.UInt32 = monitoredItemId;
            // The subscription id and monitored item id are sent as two UInt32 arguments in that
            // order.
            return CallMethodAsStatus(NID_ServerObject, NID_ConditionRefresh2, subArg, miArg);
        }

        /// <summary>一次性搁置报警。</summary>
        public StatusCode OneShotShelve(string shelvingStateId)
        {
            if (string.IsNullOrEmpty(shelvingStateId)) return (StatusCode)SC_BadInvalidArgument;
            // Shelving methods are invoked on the shelving-state node itself, so the same id is
            // used as the object node.
            return CallMethodAsStatus(shelvingStateId, NID_OneShotShelve, Array.Empty<Variant>());
        }

        /// <summary>定时搁置报警（durationMs 毫秒）。</summary>
        public StatusCode TimedShelve(string shelvingStateId, double durationMs)
        {
            if (string.IsNullOrEmpty(shelvingStateId)) return (StatusCode)SC_BadInvalidArgument;
            // Rejects NaN and negative durations. Zero and positive infinity pass. For example,
            // 60000 is sent unchanged as a Double argument meaning one minute, since the unit is
            // milliseconds.
            if (double.IsNaN(durationMs) || durationMs < 0d) return (StatusCode)SC_BadInvalidArgument;
            using var durationArg = new Variant();
            durationArg.Double = durationMs;
            return CallMethodAsStatus(shelvingStateId, NID_TimedShelve, durationArg);
        }

        /// <summary>取消搁置。</summary>
        public StatusCode Unshelve(string shelvingStateId)
        {
            if (string.IsNullOrEmpty(shelvingStateId)) return (StatusCode)SC_BadInvalidArgument;
            return CallMethodAsStatus(shelvingStateId, NID_Unshelve, Array.Empty<Variant>());
        }

        /// <summary>
        /// Native session handle. It is set once after a successful Session_Create and reset to 0
        /// by Dispose, which uses the zero value to avoid closing twice.
        /// </summary>
        internal uint Handle { get; private set; }

        // ===================== 可选属性 =====================

        /// <summary>服务器端点 URL，如 "opc.tcp://127.0.0.1:20040/GarlavexOpcUa"</summary>
        public string EndpointUrl { get; }

        /// <summary>消息安全模式</summary>
        public MessageSecurityMode SecurityMode { get; }

        /// <summary>安全策略 URI</summary>
        public string SecurityPolicyUri { get; }

        /// <summary>客户端证书路径</summary>
        public string ClientCertificatePfxPath { get; }

        /// <summary>当前会话连接状态（实时反映 C++ 会话状态机）</summary>
        public SessionState State => (SessionState)DLL.GarlavexUa_Session_GetState(Handle);

        /// <summary>
        /// 会话是否已连接。
        /// true  = 已收到 SessionActivated，可正常读写/订阅；
        /// false = 连接中、重连中、失败、断开等非可用态。
        /// </summary>
        public bool IsConnected => State == SessionState.Connected;

        // ===================== 公共属性 =====================

        /// <summary>节点操作的快捷入口（Read/Write/Browse/Subscribe 等）</summary>
        public NodeCollection Nodes { get; }

        /// <summary>Namespace 操作：GetIndex / Register / Unregister 等</summary>
        public NamespaceCollection Namespaces { get; }

        // ===================== 构造 =====================

        /// <summary>
        /// 创建 OPC UA 客户端会话（简化参数版）。
        /// </summary>
        public GarlavexOpcUa(
            string endpointUrl,
            MessageSecurityMode securityMode = MessageSecurityMode.None,
            string username = null,
            string password = null,
            uint sessionTimeoutMs = 60000,
            uint requestTimeoutMs = 10000,
            uint connectTimeoutMs = 10000,
            string clientCertPath = null,
            string clientKeyPath = null,
            string serverCertPath = null,
            string securityPolicyUri = null)
            : this(endpointUrl, securityMode,
                   string.IsNullOrEmpty(securityPolicyUri)
                       ? (securityMode == MessageSecurityMode.None
                          ? "http://opcfoundation.org/UA/SecurityPolicy#None"
                          : "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256")
                       : securityPolicyUri,
                   clientCertPath, clientKeyPath, serverCertPath,
                   username, password,
                   sessionTimeoutMs, requestTimeoutMs, connectTimeoutMs)
        {
        }

        // ===================== 事件中心 =====================

        /// <summary>
        /// 事件中心（会话级连接/读/写/订阅等事件）。
        /// </summary>
        public OpcUaEvents Events { get; } = new OpcUaEvents();

        // ===================== 保活 =====================

        private uint _keepAliveIntervalMs = 10000;
        /// <summary>
        /// Null means no keep-alive is running. StartKeepAlive only creates a timer while this is
        /// null, and StopKeepAlive always resets it to null.
        /// </summary>
        private System.Threading.Timer _keepAliveTimer;

        /// <summary>
        /// 保活读取间隔（ms）；0 = 关闭。默认 10s。运行中可改。
        /// </summary>
        public uint KeepAliveIntervalMs
        {
            get => _keepAliveIntervalMs;
            set
            {
                // The value is stored first, so a later Connect picks it up even when the session
                // is not connected now.
                _keepAliveIntervalMs = value;
                // Only a connected session restarts the timer. Setting 0 while connected stops the
                // old timer, and StartKeepAlive then returns without creating a new one, so
                // keep-alive is switched off.
                if (IsConnected)
                {
                    StopKeepAlive();
                    StartKeepAlive();
                }
            }
        }

        /// <summary>
        /// 完整参数构造函数，含安全等级 + 证书/用户名密码。
        ///
        /// #### 作用
        /// 创建 OPC UA 客户端会话；Handle 为 native 会话句柄。安全配置在 Connect 前全部生效。
        ///
        /// #### 调用时机
        /// 构造后调用 Connect 建立安全通道和 Session。
        ///
        /// #### 注意事项
        /// 提供 username 时启用用户名令牌，password 为空按空串处理。使用 using/Dispose 释放会话及本地 CoTaskMem，避免泄漏内存块。
        ///
        /// #### 必填/选填
        /// 必填：endpointUrl；选填：安全策略、证书路径、用户名、密码、超时参数。
        /// </summary>
        public GarlavexOpcUa(
            string endpointUrl,
            MessageSecurityMode securityMode,
            string securityPolicyUri,
            string clientCertificatePfxPath,
            string clientCertificatePassword,
            string serverCertificatePath,
            string username,
            string password,
            uint sessionTimeoutMs = 60000,
            uint requestTimeoutMs = 10000,
            uint connectTimeoutMs = 10000)
        {
            // Both null and empty URLs throw ArgumentNullException. This happens before the stack
            // reference count is taken, so nothing needs releasing.
            if (string.IsNullOrEmpty(endpointUrl))
                throw new ArgumentNullException(nameof(endpointUrl));

            EndpointUrl             = endpointUrl;
            SecurityMode            = securityMode;
            // If no policy is given, the full constructor falls back to the None policy whatever
            // the mode is. The simplified constructor picks Basic256Sha256 for secured modes
            // before it reaches this point.
            SecurityPolicyUri       = string.IsNullOrEmpty(securityPolicyUri)
                ? "http://opcfoundation.org/UA/SecurityPolicy#None"
                : securityPolicyUri;
            ClientCertificatePfxPath = clientCertificatePfxPath;

            // The reference count is incremented before any native session call. Every path that
            // creates an instance, including the failure path that calls Dispose, therefore has
            // exactly one matching decrement.
            EnsureStackInitialized();

            var cfg = default(DLL.SessionConfig);
            // The native init fills the config with defaults first; only the fields assigned below
            // override them.
            DLL.GarlavexUa_SessionConfig_Init(ref cfg);

            // The strings are allocated as UTF-8 in CoTaskMem and kept in fields rather than freed
            // after Session_Create. Dispose releases them only after the native session has been
            // closed.
            _endpointPtr     = Marshal.StringToCoTaskMemUTF8(endpointUrl);
            _policyPtr       = Marshal.StringToCoTaskMemUTF8(SecurityPolicyUri);
            cfg.endpoint_url = _endpointPtr;
            cfg.security_policy_uri = _policyPtr;
            cfg.security_mode = (int)securityMode;

            // Optional paths are marshaled only when non-empty. Otherwise the config field keeps
            // its Init default and the matching pointer field stays zero, so Dispose skips it.
            if (!string.IsNullOrEmpty(clientCertificatePfxPath))
            {
                _certPathPtr = Marshal.StringToCoTaskMemUTF8(clientCertificatePfxPath);
                cfg.client_cert_path = _certPathPtr;
            }

            if (!string.IsNullOrEmpty(clientCertificatePassword))
            {
                // 字段名为 client_key_path，实际作私钥 PEM 路径
                _clientKeyPathPtr        = Marshal.StringToCoTaskMemUTF8(clientCertificatePassword);
                cfg.client_key_path      = _clientKeyPathPtr;
            }

            // The server certificate path follows the same pattern: it is marshaled only when
            // given and freed in Dispose.
            if (!string.IsNullOrEmpty(serverCertificatePath))
            {
                _serverCertPathPtr = Marshal.StringToCoTaskMemUTF8(serverCertificatePath);
                cfg.server_cert_path = _serverCertPathPtr;
            }

            // A username token is configured only when a username is present. A password without a
            // username is ignored, and a null password with a username is sent as an empty string.
            if (!string.IsNullOrEmpty(username))
            {
                _userPtr          = Marshal.StringToCoTaskMemUTF8(username);
                _pwdPtr           = Marshal.StringToCoTaskMemUTF8(password ?? "");
                cfg.username      = _userPtr;
                cfg.password      = _pwdPtr;
                cfg.user_token_type = (int)UserTokenType.Username;
            }

            // The three timeouts are passed through unchanged, in milliseconds; 0 is not treated
            // specially on the managed side.
            cfg.session_timeout_ms   = sessionTimeoutMs;
            cfg.request_timeout_ms   = requestTimeoutMs;
            cfg.connect_timeout_ms   = connectTimeoutMs;

            // Session_Create reads the fully filled config and returns the new handle through h.
            // The status is checked before h is used.
            var sc = (StatusCode)DLL.GarlavexUa_Session_Create(ref cfg, out uint h);
            // On failure Handle is still 0, so Dispose skips Session_Close and only frees the
            // strings and drops the reference count before the exception is thrown.
            if (sc != StatusCode.Good)
            {
                Dispose();    // 释放已分配的 native 字符串与协议栈引用计数
                throw new OpcUaException("Session_Create failed", sc);
            }

            // Handle is assigned before Nodes and Namespaces are built, so the two collections
            // only exist on an instance with a live session.
            Handle = h;
            Nodes      = new NodeCollection(this);
            Namespaces = new NamespaceCollection(this);

            // The delegate is kept in a field so the garbage collector cannot reclaim it while
            // native code holds the function pointer made from it.
            _stateCallback = OnNativeStateChange;
            // The context is IntPtr.Zero because the callback is an instance method and reaches
            // this object directly.
            DLL.GarlavexUa_Session_SetStateCallback(Handle, _stateCallback, IntPtr.Zero);
        }

        // ===================== 连接 =====================

        private void OnNativeStateChange(uint h, int newStateInt, uint reason, IntPtr ctx)
        {
            // Runs on whatever thread the native library uses. Native code supplies only the new
            // state, so the previous one is taken from _lastState and replaced before any event is
            // raised.
            var newState = (SessionState)newStateInt;
            var oldState = _lastState;
            _lastState = newState;

            // 触发 StateChanged（转调由 Events 填充）
            Events.RaiseStateChanged(this, oldState, newState, (StatusCode)reason);

            // 派发生命周期
            if (newState == SessionState.Connected && oldState != SessionState.Connected)
            {
                // Entering Connected from Reconnecting raises Reconnected. Entering it from any
                // other state, such as Connecting, raises Connected. A repeated Connected
                // notification raises neither.
                if (oldState == SessionState.Reconnecting)
                    Events.RaiseReconnected(this, EndpointUrl);
                else
                    Events.RaiseConnected(this, EndpointUrl, StatusCode.Good, null);
            }
            else if (newState == SessionState.Disconnected || newState == SessionState.Failed)
            {
                // Disconnected and Failed raise Disconnected only when the session was Connected.
                // For example, Connecting followed by Failed raises only StateChanged.
                if (oldState == SessionState.Connected)
                    Events.RaiseDisconnected(this, EndpointUrl, (StatusCode)reason, null);
            }
            else if (newState == SessionState.Reconnecting)
            {
                // Reconnecting is raised each time the native side reports that state, even when
                // the previous state was already Reconnecting.
                Events.RaiseReconnecting(this, EndpointUrl, null);
            }
        }

        /// <summary>建立会话（CreateSession + ActivateSession），并自动开启自动发布与保活。</summary>
        public void Connect()
        {
            // A failed connect throws before publishing or keep-alive are started, so neither runs
            // on a session that never connected.
            var sc = (StatusCode)DLL.GarlavexUa_Session_Connect(Handle);
            if (sc != StatusCode.Good)
                throw new OpcUaException("Connect failed", sc);
            // The AutoPublish setter calls native code only when the value changes. Disconnect
            // leaves it true, so calling Connect again does not start a second publish loop.
            AutoPublish = true;  // 自动开启发布线程
            // StartKeepAlive does nothing when the interval is 0 or a timer already exists.
            StartKeepAlive();
        }

        // ===================== 断连 =====================

        /// <summary>断开会话并停止保活（不 Dispose，可再 Connect）。</summary>
        public void Disconnect()
        {

            // The keep-alive timer is stopped before the native disconnect, and it stays stopped
            // until the next Connect.
            StopKeepAlive();
            // 记当前状态，主动断开后可按需抛出 Disconnected 事件（这里手动派发）
            var wasConnected = _lastState == SessionState.Connected;
            DLL.GarlavexUa_Session_Disconnect(Handle);
            // wasConnected is read from _lastState before the native call, so the manual events
            // below depend on the state recorded before Disconnect began.
            if (wasConnected)
            {
                // StateChanged and Disconnected are raised with Good as the reason. _lastState is
                // updated only afterwards, so handlers still see the old state in the recorded
                // field.
                Events.RaiseStateChanged(this, _lastState, SessionState.Disconnected, StatusCode.Good);
                Events.RaiseDisconnected(this, EndpointUrl, StatusCode.Good, "主动断开");
                _lastState = SessionState.Disconnected;
            }
        }

        private void StartKeepAlive()
        {
            // An interval of 0 disables keep-alive, and an existing timer is never replaced here.
            // Changing the interval goes through StopKeepAlive first.
            if (_keepAliveIntervalMs == 0 || _keepAliveTimer != null) return;
            // Due time and period are both the interval, so the first read happens one full
            // interval after start. With the 10000 ms default, reads occur at 10 s, 20 s, and so
            // on.
            _keepAliveTimer = new System.Threading.Timer(KeepAliveTick, null,
                _keepAliveIntervalMs, _keepAliveIntervalMs);
        }

        private void StopKeepAlive()
        {
            // Disposing the timer stops future ticks. A tick that has already started may still
            // finish on the thread pool.
            _keepAliveTimer?.Dispose();
            _keepAliveTimer = null;
        }

        private void KeepAliveTick(object state)
        {
            // Ticks keep firing while the session is not connected, but they return immediately
            // and do no network work.
            if (!IsConnected) return;
            try
            {
                // 读一个 Server 节点，流量最小
                using var dv = Read("i=2258", AttributeId.Value);
                // Read goes through RetryOnSessionFault, so a keep-alive tick can itself trigger a
                // reconnect. When the server gives no source timestamp, the local UTC time is
                // reported instead.
                Events.RaiseKeepAlive(this, dv.SourceTimestamp ?? DateTime.UtcNow, dv.Status);
            }
            catch (OpcUaException ex)
            {
                // All failures become CommunicationError events tagged "keepalive". No exception
                // escapes onto the timer thread, where it would end the process.
                Events.RaiseCommunicationError(this, ex.StatusCode, "keepalive", ex.Message);
            }
            catch (Exception ex)
            {
                // Exceptions that are not OpcUaException are reported with BadCommunicationError,
                // because they carry no OPC UA status of their own.
                Events.RaiseCommunicationError(this, StatusCode.BadCommunicationError,
                    "keepalive", ex.Message);
            }
        }

        // ===================== 自动发布 =====================
        private bool _autoPublish;

        /// <summary>后台自动发布开关（默认关闭）。打开后由 native 后台拉取通知。</summary>
        public bool AutoPublish
        {
            get => _autoPublish;
            set
            {
                // Setting the same value again is a no-op, so the native start and stop calls are
                // never repeated back to back.
                if (value == _autoPublish) return;
                _autoPublish = value;
                if (value)
                    DLL.GarlavexUa_Session_StartAutoPublish(Handle);
                else
                    DLL.GarlavexUa_Session_StopAutoPublish(Handle);
            }
        }

        /// <summary>
        /// 手动发布一次订阅数据。
        /// 拉取当前所有 Subscription 的通知数据包并分发到 MonitoredItem。
        /// </summary>
        public StatusCode Publish(uint timeoutMs = 2000)
        {
            // Unlike Read, this returns the native status without throwing and without retry,
            // including when the timeout expires.
            return (StatusCode)DLL.GarlavexUa_Session_Publish(Handle, timeoutMs);
        }

        // ===================== 读 =====================

        /// <summary>读值属性（默认）。</summary>
        public DataValue Read(string nodeId, AttributeId attribute = AttributeId.Value)
        {
            // The whole native read is inside the lambda, so a retry after reconnect repeats the
            // request from scratch.
            return RetryOnSessionFault(() =>
            {
                var ptr = DLL.GarlavexUa_Session_ReadNode(Handle, nodeId, (int)attribute, out uint sc);
                // Either a null result pointer or a non-zero status counts as failure. The status
                // is cast as is into the raised events and the exception.
                if (ptr == IntPtr.Zero || sc != 0)
                {
                    var scode = (StatusCode)sc;
                    Events.RaiseServerEvent(this, OpcUaEventCategory.Read,
                        OpcUaEventSeverity.Warn, nodeId, $"read {attribute} failed", scode);
                    // PushClassifiedError adds a second, categorized event on top of the generic
                    // Read warning, for example NodeRemoved for BadNodeIdUnknown.
                    PushClassifiedError(nodeId, $"read {attribute}", scode);
                    // The throw is what lets RetryOnSessionFault see a session fault and
                    // reconnect.
                    throw new OpcUaException($"Read '{nodeId}' failed", scode);
                }
                Events.RaiseServerEvent(this, OpcUaEventCategory.Read,
                    OpcUaEventSeverity.Debug, nodeId, $"read {attribute}", StatusCode.Good);
                // The returned DataValue owns the native value, so the caller must dispose it, as
                // KeepAliveTick does with using.
                return new DataValue(ptr, ownsHandle: true);
            });
        }

        /// <summary>写属性。默认 Value。</summary>
        public StatusCode Write(string nodeId, Variant value, AttributeId attribute = AttributeId.Value)
        {
            // A null value is rejected before any retry or native call, so WriteSafe maps it to
            // BadInternalError.
            if (value == null) throw new ArgumentNullException(nameof(value));
            return RetryOnSessionFault(() =>
            {
                var sc = (StatusCode)DLL.GarlavexUa_Session_WriteNode(Handle, nodeId, (int)attribute, value.Handle);
                // A successful write is logged at Info, higher than the Debug level used for
                // successful reads.
                var sev = sc == StatusCode.Good ? OpcUaEventSeverity.Info : OpcUaEventSeverity.Warn;
                Events.RaiseServerEvent(this, OpcUaEventCategory.Write, sev, nodeId, $"write {attribute}", sc);
                // Only session faults throw, so RetryOnSessionFault can reconnect and write again.
                // Other bad codes are returned to the caller. For example, BadUserAccessDenied is
                // returned, while BadSessionClosed is retried once and thrown if the second
                // attempt also fails.
                if (sc != StatusCode.Good && IsSessionFault(sc))
                    throw new OpcUaException($"Write '{nodeId}' failed", sc);
                // Session faults that end up thrown skip this classification; their SessionLost
                // event comes from RetryOnSessionFault instead.
                if (sc != StatusCode.Good) PushClassifiedError(nodeId, $"write {attribute}", sc);
                return sc;
            });
        }

        // ===================== 浏览 =====================

        /// <summary>浏览子节点（单页）。filter 为 0=Unspecified 不过滤。</summary>
        public IReadOnlyList<OpcUaReference> Browse(string nodeId, NodeClass filter = NodeClass.Unspecified)
        {
            // Returns one page only. A continuation point, if the server sends one, is discarded
            // with the result; use BrowseWithPaging and BrowseNext to page.
            return RetryOnSessionFault(() => BrowseCore(nodeId, filter));
        }
        private IReadOnlyList<OpcUaReference> BrowseCore(string nodeId, NodeClass filter)
        {
            // The native browse allocates a result object that this method must delete after
            // reading it.
            var sc = (StatusCode)DLL.GarlavexUa_Session_BrowseNode(Handle, nodeId, (int)filter, out IntPtr resultPtr);
            if (sc != StatusCode.Good)
            {
                Events.RaiseServerEvent(this, OpcUaEventCategory.Browse,
                    OpcUaEventSeverity.Warn, nodeId, "browse failed", sc);
                PushClassifiedError(nodeId, "browse", sc);
                throw new OpcUaException($"Browse '{nodeId}' failed", sc);
            }
            Events.RaiseServerEvent(this, OpcUaEventCategory.Browse,
                OpcUaEventSeverity.Debug, nodeId, "browse", StatusCode.Good);
            // The try and finally make sure the native result is deleted even if extracting the
            // references throws.
            try
            {
                return ExtractReferencesFromBrowseResult(resultPtr);
            }
            finally
            {
                DLL.GarlavexUa_BrowseResult_Delete(resultPtr);
            }
        }

        /// <summary>
        /// 批量浏览（一次网络往返浏览 N 个常驻节点）。返回顺序与 nodeIds 一致，每个子列表是该节点的引用集合。
        /// RPC 失败抛 OpcUaException；某个节点浏览失败时该子列表为空数组。
        /// </summary>
        public IReadOnlyList<IReadOnlyList<OpcUaReference>> BrowseMany(IReadOnlyList<string> nodeIds,
                                                                       NodeClass filter = NodeClass.Unspecified)
        {
            // Unlike Browse, BrowseMany is not wrapped in RetryOnSessionFault, so a session fault
            // reaches the caller directly.
            if (nodeIds == null) throw new ArgumentNullException(nameof(nodeIds));
            int n = nodeIds.Count;
            // An empty request returns a shared empty array without a network call.
            if (n == 0) return Array.Empty<IReadOnlyList<OpcUaReference>>();

            // The managed array starts zeroed, so the finally block frees only the strings that
            // were actually allocated, even if marshaling stops halfway.
            var idPtrs = new IntPtr[n];
            IntPtr idArr = IntPtr.Zero;
            IntPtr outArr = IntPtr.Zero;
            try
            {
                // A null NodeId is sent as an empty string. The node itself then fails, and its
                // slot comes back as an empty list.
                for (int i = 0; i < n; i++)
                    idPtrs[i] = Marshal.StringToCoTaskMemUTF8(nodeIds[i] ?? "");

                // const char** 是 ABI 兼容 IntPtr[]（每个元素都是 size_t）
                idArr = Marshal.AllocHGlobal(IntPtr.Size * n);
                // The unmanaged array holds one pointer per NodeId, laid out like a native char
                // pointer array.
                for (int i = 0; i < n; i++)
                    Marshal.WriteIntPtr(idArr, i * IntPtr.Size, idPtrs[i]);

                // outResultPtrs: IntPtr* 类型，每槽一个指针
                outArr = Marshal.AllocHGlobal(IntPtr.Size * n);
                // Each output slot is cleared first, so a node the native side leaves untouched
                // reads back as a null pointer.
                for (int i = 0; i < n; i++)
                    Marshal.WriteIntPtr(outArr, i * IntPtr.Size, IntPtr.Zero);

                var rpc = (StatusCode)DLL.GarlavexUa_Session_BrowseNodes(
                    Handle, idArr, (uint)n, (int)filter, outArr);
                // A failure of the whole request throws. Failures of single nodes show up as null
                // slots instead.
                if (rpc != StatusCode.Good)
                    throw new OpcUaException("BrowseMany failed", rpc);

                var result = new List<IReadOnlyList<OpcUaReference>>(n);
                // 提前分配一个共享 buffer 给所有节点 nodeId 查询复用，避免每个引用 AllocHGlobal/FreeHGlobal
                IntPtr sharedBuf = Marshal.AllocHGlobal(256);
                try
                {
                    for (int i = 0; i < n; i++)
                    {
                        // A null slot becomes an empty list, so result[i] always matches
                        // nodeIds[i] and the result has exactly n entries.
                        var listPtr = Marshal.ReadIntPtr(outArr, i * IntPtr.Size);
                        if (listPtr == IntPtr.Zero)
                        {
                            result.Add(Array.Empty<OpcUaReference>());
                            continue;
                        }
                        try
                        {
                            // The count sizes the child list. Null references are skipped below,
                            // so a list can hold fewer than cnt entries.
                            uint cnt = DLL.GarlavexUa_BrowseResult_GetCount(listPtr);
                            var child = new List<OpcUaReference>((int)cnt);
                            for (uint j = 0; j < cnt; j++)
                            {
                                var rp = DLL.GarlavexUa_BrowseResult_GetReference(listPtr, j);
                                if (rp == IntPtr.Zero) continue;
                                // The browse and display names are copied into managed strings.
                                // The native string pointers are used only while listPtr is still
                                // alive.
                                string bn = Marshal.PtrToStringUTF8(DLL.GarlavexUa_Ref_GetBrowseName(rp));
                                string dn = Marshal.PtrToStringUTF8(DLL.GarlavexUa_Ref_GetDisplayName(rp));
                                int    nc = DLL.GarlavexUa_Ref_GetNodeClass(rp);
                                // NodeId stays null when the native formatter returns 0 into the
                                // shared 256-byte buffer.
                                string nid = null;
                                // 重用提前分配的共享缓冲区
                                if (DLL.GarlavexUa_Ref_GetNodeIdString(rp, sharedBuf, 256) != 0)
                                    nid = Marshal.PtrToStringUTF8(sharedBuf);
                                child.Add(new OpcUaReference
                                {
                                    NodeId      = nid,
                                    BrowseName  = bn,
                                    DisplayName = dn,
                                    NodeClass   = (NodeClass)nc
                                });
                            }
                            result.Add(child);
                        }
                        finally
                        {
                            // Each per-node result is deleted right after it is read, even if
                            // reading it throws.
                            DLL.GarlavexUa_BrowseResult_Delete(listPtr);
                        }
                    }
                }
                finally { Marshal.FreeHGlobal(sharedBuf); }

                return result;
            }
            finally
            {
                // Only the pointer arrays are freed with FreeHGlobal. The strings they point to
                // were allocated with CoTaskMem and are released through idPtrs.
                if (outArr != IntPtr.Zero) Marshal.FreeHGlobal(outArr);
                if (idArr != IntPtr.Zero) Marshal.FreeHGlobal(idArr);
                for (int i = 0; i < n; i++)
                {
                    if (idPtrs[i] != IntPtr.Zero)
                        Marshal.FreeCoTaskMem(idPtrs[i]);
                }
            }
        }

        // ----- 批量读取 -----

        /// <summary>
        /// 批量读多个节点（ReadMany）。
        /// - 空/无效 NodeId 或读不到值的节点返回 null，外层 foreach 需判空
        /// </summary>
        public IReadOnlyList<DataValue> ReadMany(IReadOnlyList<string> nodeIds, AttributeId attribute = AttributeId.Value)
        {
            if (nodeIds == null) throw new ArgumentNullException(nameof(nodeIds));
            int n = nodeIds.Count;
            // Every node gets the same attribute. An empty list produces an empty item array,
            // which the other overload returns as an empty result.
            var items = new (string, AttributeId)[n];
            for (int i = 0; i < n; i++)
                items[i] = (nodeIds[i], attribute);
            return ReadMany(items);
        }

        /// <summary>
        /// 批量读多个节点 + 对应属性。每个节点可指定不同属性。
        /// </summary>
        public IReadOnlyList<DataValue> ReadMany(IReadOnlyList<(string nodeId, AttributeId attribute)> items)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            int n = items.Count;
            // An empty request returns without a native call.
            if (n == 0) return Array.Empty<DataValue>();

            // 分配
            IntPtr idArr = IntPtr.Zero;
            IntPtr attrArr = IntPtr.Zero;
            IntPtr outArr = IntPtr.Zero;
            var idPtrs = new IntPtr[n];
            try
            {
                // A null NodeId becomes an empty string, so its output slot is expected to come
                // back null.
                for (int i = 0; i < n; i++)
                    idPtrs[i] = Marshal.StringToCoTaskMemUTF8(items[i].nodeId ?? "");

                idArr = Marshal.AllocHGlobal(IntPtr.Size * n);
                for (int i = 0; i < n; i++)
                    Marshal.WriteIntPtr(idArr, i * IntPtr.Size, idPtrs[i]);

                // 属性数组 uint*
                attrArr = Marshal.AllocHGlobal(4 * n);
                // Attribute ids are written as 4-byte integers, so three items need 12 bytes, at
                // offsets 0, 4 and 8.
                for (int i = 0; i < n; i++)
                    Marshal.WriteInt32(attrArr, i * 4, (int)items[i].attribute);

                // 输出数组：指针数组 out[i] 各自是其节点的 UaDataValue 所有权（成功时非 null）
                outArr = Marshal.AllocHGlobal(IntPtr.Size * n);
                // Output slots are cleared so nodes without a value read back as null pointers.
                for (int i = 0; i < n; i++)
                    Marshal.WriteIntPtr(outArr, i * IntPtr.Size, IntPtr.Zero);

                var sc = (StatusCode)DLL.GarlavexUa_Session_ReadNodes(Handle, idArr, attrArr, (uint)n, outArr);
                // A failure of the whole request throws and is not retried here.
                if (sc != StatusCode.Good)
                    throw new OpcUaException("ReadMany failed", sc);

                var list = new List<DataValue>(n);
                for (int i = 0; i < n; i++)
                {
                    var ptr = Marshal.ReadIntPtr(outArr, i * IntPtr.Size);
                    // Each non-null pointer becomes a DataValue that owns it, and the caller
                    // disposes it. A null pointer becomes a null entry in the same position, so
                    // the list always has n entries.
                    list.Add(ptr != IntPtr.Zero ? new DataValue(ptr, ownsHandle: true) : null);
                }
                return list;
            }
            finally
            {
                // Freed in reverse order of allocation. The DataValue handles now belong to the
                // returned list and are not touched here.
                if (outArr != IntPtr.Zero) Marshal.FreeHGlobal(outArr);
                if (attrArr != IntPtr.Zero) Marshal.FreeHGlobal(attrArr);
                if (idArr != IntPtr.Zero) Marshal.FreeHGlobal(idArr);
                for (int i = 0; i < n; i++)
                    if (idPtrs[i] != IntPtr.Zero) Marshal.FreeCoTaskMem(idPtrs[i]);
            }
        }

        // ===================== 事件监控 =====================

        /// <summary>
        /// 对 Server 节点订阅事件（一般 NodeId="i=2253" 即 Server 对象）。
        /// 返回的 Subscription 需要 Dispose 才会注销。
        /// 回调中 EventArrivedEventArgs 包含：Severity/Message/Source/Time。
        /// 如果传入 existingSubscription，则复用该持久订阅（推荐连接阶段复用同一个 Subscription）。
        /// </summary>
        public OpcUaEventSubscription SubscribeEvents(string nodeId = null, OpcUaSubscription existingSubscription = null)
        {
            // A null or empty NodeId falls back to the Server object.
            var target = string.IsNullOrEmpty(nodeId) ? NID_ServerObject : nodeId;

            // 先创建外壳 sub（监控项句柄稍后 SetMonitoredItemHandle 写回）。
            var sub = new OpcUaEventSubscription(this, 0);

            OpcUaSubscription container;
            bool ownsContainer;
            // A caller-supplied subscription stays owned by the caller. A subscription created
            // here with a 1000 ms publishing interval is handed to sub to own.
            if (existingSubscription != null)
            {
                container = existingSubscription;
                ownsContainer = false;  // 复用的，不归 sub 释放
            }
            else
            {
                container = new OpcUaSubscription(this, 1000);
                ownsContainer = true;
            }
            sub.AttachContainerSubscription(container, ownsContainer);

            // The lambda captures sub, so each native event is raised on this subscription object.
            DLL.OnEvent cb = (uint subH, uint mi, IntPtr evPtr, IntPtr ctx) =>
            {
                try
                {
                    // Null event pointers are ignored. The struct is copied out and each string is
                    // read only when its pointer is non-null.
                    if (evPtr == IntPtr.Zero) return;
                    var ev = Marshal.PtrToStructure<DLL.GarlavexUaEvent>(evPtr);
                    var args = new EventArrivedEventArgs
                    {
                        Severity = ev.severity,
                        Message  = ev.message != IntPtr.Zero ? Marshal.PtrToStringUTF8(ev.message) : null,
                        SourceName = ev.source_name != IntPtr.Zero ? Marshal.PtrToStringUTF8(ev.source_name) : null,
                        Time = ev.time > 0 ? DateTime.FromFileTimeUtc(ev.time) : null,
                        EventType = ev.event_type != IntPtr.Zero ? Marshal.PtrToStringUTF8(ev.event_type) : null
                    };
                    sub.RaiseEvent(args);
                }
                catch
                {
                    // 不让 native 线程崩
                }
            };
            // The delegate is passed to sub.KeepAlive before it is handed to native code as a
            // function pointer.
            sub.KeepAlive(cb);

            // The event item is added to the container subscription's handle, whether that
            // subscription is borrowed or owned.
            var sc = (StatusCode)DLL.GarlavexUa_Subscription_AddEventItem(
                container.Handle, target, cb, IntPtr.Zero, out uint miHandle);
            if (sc != StatusCode.Good)
            {
                // On failure only a container created here is disposed; a borrowed one is left to
                // the caller. The exception is then thrown to the caller.
                if (ownsContainer)
                {
                    try { container.Dispose(); } catch {}
                }
                throw new OpcUaException($"AddEventItem '{target}' failed", sc);
            }

            // 把真实监控项句柄写回，sub.Dispose 才能正确注销。
            sub.SetMonitoredItemHandle(miHandle);
            // The target NodeId is recorded on the subscription alongside the monitored item
            // handle.
            sub.SetEventSpec(target);
            return sub;
        }

        // ===================== 历史数据读 =====================

        /// <summary>历史读原始值（HistoryReadRaw）。</summary>
        public IReadOnlyList<DataValue> ReadHistory(string nodeId, DateTime startTime, DateTime endTime, uint maxValues = 0)
        {
            // The NodeId is checked once, outside the retry, so an empty id throws without any
            // native call.
            if (string.IsNullOrEmpty(nodeId)) throw new ArgumentNullException(nameof(nodeId));

            return RetryOnSessionFault(() => ReadHistoryCore(nodeId, startTime, endTime, maxValues));
        }

        private IReadOnlyList<DataValue> ReadHistoryCore(string nodeId, DateTime startTime, DateTime endTime, uint maxValues)
        {
            // ToFileTimeUtc converts Local times to UTC and treats Unspecified times as already
            // UTC. It throws ArgumentOutOfRangeException for dates before the year 1601.
            long startTs = startTime.ToFileTimeUtc();
            long endTs  = endTime.ToFileTimeUtc();

            // maxValues is passed through unchanged. The summary of ReadHistoryModified documents
            // 0 for that parameter as meaning the server decides.
            var sc = (StatusCode)DLL.GarlavexUa_Session_HistoryReadRaw(
                Handle, nodeId, startTs, endTs, maxValues, 0,
                out IntPtr arrPtr, out uint count);

            // Failures throw so RetryOnSessionFault can act on session faults. Other failures also
            // raise a classified event before the throw.
            if (sc != StatusCode.Good)
            {
                Events.RaiseServerEvent(this, OpcUaEventCategory.HistoryRead,
                    OpcUaEventSeverity.Warn, nodeId, "history read failed", sc);
                PushClassifiedError(nodeId, "history read", sc);
                throw new OpcUaException($"HistoryRead '{nodeId}' failed", sc);
            }
            Events.RaiseServerEvent(this, OpcUaEventCategory.HistoryRead,
                OpcUaEventSeverity.Info, nodeId, $"history read ok, {count} points", StatusCode.Good);
            var list = new List<DataValue>((int)count);
            try
            {
                for (uint i = 0; i < count; i++)
                {
                    // If the native side returns a count but no array, no values are added and an
                    // empty list is returned.
                    IntPtr dv = arrPtr != IntPtr.Zero ? Marshal.ReadIntPtr(arrPtr, (int)i * IntPtr.Size) : IntPtr.Zero;
                    if (dv != IntPtr.Zero)
                        list.Add(new DataValue(dv, ownsHandle: true));
                }
            }
            catch { /* 容错；读取失败时返回已取得的元素 */ }
            finally
            {
                // Only the pointer array is freed here. The element pointers now belong to the
                // DataValue objects in the list.
                if (arrPtr != IntPtr.Zero)
                    DLL.GarlavexUa_Free(arrPtr);
            }
            return list;
        }

        // ===================== 方法调用 =====================

        /// <summary>
        /// 调用方法。输入参数数组顺序必须与方法签名一致。
        /// </summary>
        public IReadOnlyList<Variant> Call(string objectNodeId, string methodNodeId, params Variant[] inputs)
        {
            // Null or empty NodeIds throw ArgumentNullException before any retry, so CallSafe and
            // CallMethodAsStatus report them as BadInternalError.
            if (string.IsNullOrEmpty(objectNodeId)) throw new ArgumentNullException(nameof(objectNodeId));
            if (string.IsNullOrEmpty(methodNodeId)) throw new ArgumentNullException(nameof(methodNodeId));

            return RetryOnSessionFault(() => CallCore(objectNodeId, methodNodeId, inputs));
        }

        private IReadOnlyList<Variant> CallCore(string objectNodeId, string methodNodeId, Variant[] inputs)
        {
            // NodeId 导出结构，预留 48 字节
            var objIdBuf = Marshal.AllocHGlobal(48);
            // Two zero-filled 48-byte buffers receive the parsed object and method NodeIds in the
            // native export layout.
            var metIdBuf = Marshal.AllocHGlobal(48);
            IntPtr inputArr = IntPtr.Zero;
            IntPtr outPtrs = IntPtr.Zero;
            int inputCount = inputs != null ? inputs.Length : 0;
            // The output array has at least 32 slots, or as many as there are inputs. Two inputs
            // give 32 slots; 40 inputs give 40.
            int outCapacity = Math.Max(inputCount, 32);

            try
            {
                // The buffers are zeroed so ClearExport in the finally block always sees either a
                // parsed NodeId or an all-zero one, even when parsing fails.
                for (int i = 0; i < 48; i++)
                {
                    Marshal.WriteByte(objIdBuf, i, 0);
                    Marshal.WriteByte(metIdBuf, i, 0);
                }
                // A parse result of 0 becomes BadNodeIdInvalid. That is not a session fault, so
                // RetryOnSessionFault rethrows it without reconnecting.
                if (DLL.GarlavexUa_NodeId_ParseString(objectNodeId, objIdBuf) == 0)
                    throw new OpcUaException($"Parse object NodeId '{objectNodeId}' failed", StatusCode.BadNodeIdInvalid);
                if (DLL.GarlavexUa_NodeId_ParseString(methodNodeId, metIdBuf) == 0)
                    throw new OpcUaException($"Parse method NodeId '{methodNodeId}' failed", StatusCode.BadNodeIdInvalid);

                // 输入参数指针数组（IntPtr*）
                if (inputCount > 0)
                {
                    inputArr = Marshal.AllocHGlobal(IntPtr.Size * inputCount);
                    // A null input Variant is sent as a null pointer rather than rejected.
                    for (int i = 0; i < inputCount; i++)
                        Marshal.WriteIntPtr(inputArr, i * IntPtr.Size, inputs[i]?.Handle ?? IntPtr.Zero);
                }

                // 输出指针数组（IntPtr*），最多分配 outCapacity 个槽
                outPtrs = Marshal.AllocHGlobal(IntPtr.Size * outCapacity);
                for (int i = 0; i < outCapacity; i++)
                    Marshal.WriteIntPtr(outPtrs, i * IntPtr.Size, IntPtr.Zero);

                // The native call returns two statuses: sc for the service request itself and
                // methodSc for the method's own result.
                var sc = (StatusCode)DLL.GarlavexUa_Session_Call(
                    Handle, objIdBuf, metIdBuf,
                    inputArr, (uint)inputCount,
                    outPtrs, out uint actualOut, out uint methodSc);

                // Transport failures raise an Error-level event and throw. Session faults among
                // them let Call retry after reconnecting.
                if (sc != StatusCode.Good)
                {
                    Events.RaiseServerEvent(this, OpcUaEventCategory.Call,
                        OpcUaEventSeverity.Error, methodNodeId, "call transport failed", sc);
                    PushClassifiedError(methodNodeId, "call", sc);
                    throw new OpcUaException($"Call '{methodNodeId}' transport failed", sc);
                }
                // A method that ran but returned a bad status is reported at Warn and also thrown,
                // so callers never receive outputs from a failed method.
                if (methodSc != 0)
                {
                    var scode = (StatusCode)methodSc;
                    Events.RaiseServerEvent(this, OpcUaEventCategory.Call,
                        OpcUaEventSeverity.Warn, methodNodeId, "call returned status", scode);
                    PushClassifiedError(methodNodeId, "call", scode);
                    throw new OpcUaException($"Call '{methodNodeId}' returned status", scode);
                }
                Events.RaiseServerEvent(this, OpcUaEventCategory.Call,
                    OpcUaEventSeverity.Info, methodNodeId, $"call ok, {actualOut} outputs", StatusCode.Good);

                // Only as many outputs as fit in the allocated slots are read. If the native side
                // reports 40 outputs with 32 slots, 32 are returned.
                int copyCount = (int)Math.Min(actualOut, (uint)outCapacity);
                var outputs = new List<Variant>(copyCount);
                for (int i = 0; i < copyCount; i++)
                {
                    var oPtr = Marshal.ReadIntPtr(outPtrs, i * IntPtr.Size);
                    // Null output slots are skipped, so the list can be shorter than actualOut.
                    // Each Variant owns its pointer and must be disposed by the caller.
                    if (oPtr != IntPtr.Zero)
                        outputs.Add(new Variant(oPtr, ownsHandle: true));
                }
                return outputs;
            }
            finally
            {
                if (inputArr != IntPtr.Zero) Marshal.FreeHGlobal(inputArr);
                if (outPtrs != IntPtr.Zero) Marshal.FreeHGlobal(outPtrs);
                // ClearExport releases what parsing stored inside the NodeId buffers. It runs
                // before FreeHGlobal frees the buffers themselves.
                DLL.GarlavexUa_NodeId_ClearExport(objIdBuf);
                DLL.GarlavexUa_NodeId_ClearExport(metIdBuf);
                Marshal.FreeHGlobal(objIdBuf);
                Marshal.FreeHGlobal(metIdBuf);
            }
        }

        // ===================== 浏览路径解析 =====================

        /// <summary>
        /// 从起始节点按浏览路径解析出节点，
        /// 如 "/Objects/Fans/Fan1"。startNodeId 可为 null 表示 i=84（Root）。
        /// </summary>
        public OpcUaNode Resolve(string path) => Resolve(null, path);
        public OpcUaNode Resolve(string startNodeId, string path)
        {
            // The 256-byte buffer is passed with its size, so the native resolver knows the room
            // it has for the result NodeId.
            var buf = Marshal.AllocHGlobal(256);  // 服务器返回的 NodeId 串少于 256 字节
            try
            {
                // A null start node falls back to "i=84", the default named in the summary.
                var ok = DLL.GarlavexUa_Session_ResolveBrowsePath(
                    Handle, startNodeId ?? "i=84", path, buf, 256);
                // A failed resolution returns null instead of throwing, so callers must check for
                // null.
                if (ok == 0) return null;
                var s = Marshal.PtrToStringUTF8(buf);
                return new OpcUaNode(this, s);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        // ===================== 创建订阅 =====================

        /// <summary>创建订阅（publishingInterval 单位 ms）。Dispose 时自动清理。</summary>
        public OpcUaSubscription CreateSubscription(double publishingIntervalMs = 500)
        {
            // Each call creates a new subscription; nothing here caches or reuses one.
            return new OpcUaSubscription(this, publishingIntervalMs);
        }

        // ═══════════════════════════════════════════════════════════════
        //  Cancel / TransferSubscriptions / BrowseNext / TranslateBrowsePaths / 节点注册
        // ═══════════════════════════════════════════════════════════════

        /// <summary>取消正在进行的请求。返回被取消的请求数量。</summary>
        public uint Cancel(uint requestHandle)
        {
            // Throws on a bad status; otherwise returns the number of requests the server reported
            // as cancelled.
            var sc = (StatusCode)DLL.GarlavexUa_Session_Cancel(Handle, requestHandle, out uint cancelCount);
            if (sc != StatusCode.Good)
                throw new OpcUaException("Cancel failed", sc);
            return cancelCount;
        }

        /// <summary>转移订阅所有权到当前会话（通常用于重建会话后恢复订阅）。</summary>
        public IReadOnlyList<StatusCode> TransferSubscriptions(IReadOnlyList<uint> subscriptionIds,
                                                               bool sendInitialValues = true)
        {
            if (subscriptionIds == null) throw new ArgumentNullException(nameof(subscriptionIds));
            int n = subscriptionIds.Count;
            // An empty list returns without a native call.
            if (n == 0) return Array.Empty<StatusCode>();

            IntPtr idsBuf = IntPtr.Zero;
            IntPtr outBuf = IntPtr.Zero;
            try
            {
                idsBuf = Marshal.AllocHGlobal(4 * n);
                outBuf = Marshal.AllocHGlobal(4 * n);

                for (int i = 0; i < n; i++)
                {
                    // Each uint id is written as its 32-bit pattern and read back with a uint
                    // cast, so ids above int.MaxValue survive the round trip. Output slots start
                    // at 0 (Good).
                    Marshal.WriteInt32(idsBuf, i * 4, (int)subscriptionIds[i]);
                    Marshal.WriteInt32(outBuf, i * 4, 0);
                }

                // sendInitialValues travels as 1 or 0.
                var sc = (StatusCode)DLL.GarlavexUa_Session_TransferSubscriptions(
                    Handle, idsBuf, (uint)n, sendInitialValues ? 1 : 0, outBuf);
                if (sc != StatusCode.Good)
                    throw new OpcUaException("TransferSubscriptions failed", sc);

                var results = new List<StatusCode>(n);
                // Per-subscription results come back in input order; one bad entry does not make
                // the whole call throw.
                for (int i = 0; i < n; i++)
                    results.Add((StatusCode)(uint)Marshal.ReadInt32(outBuf, i * 4));
                return results;
            }
            finally
            {
                // Both frees run even if allocation failed partway, because FreeHGlobal accepts
                // IntPtr.Zero and does nothing with it.
                Marshal.FreeHGlobal(outBuf);
                Marshal.FreeHGlobal(idsBuf);
            }
        }

        /// <summary>
        /// 继续浏览（分页浏览的第二页及以后）。
        /// </summary>
        /// <param name="continuationPoint">上一次浏览返回的续浏览点。</param>
        /// <param name="release">true = 释放服务器端续浏览点（收尾时释放即可）。</param>
        /// <returns>BrowsePage，包含当前页引用列表和（如果有）下一个续浏览点。</returns>
        public BrowsePage BrowseNext(byte[] continuationPoint, bool release = false)
        {
            // A null or empty continuation point is sent as a null pointer with length 0.
            int cpLen = continuationPoint != null ? continuationPoint.Length : 0;
            IntPtr cpPtr = IntPtr.Zero;
            if (cpLen > 0)
            {
                // The continuation point bytes are copied into unmanaged memory for the call and
                // freed in the outer finally block.
                cpPtr = Marshal.AllocHGlobal(cpLen);
                Marshal.Copy(continuationPoint, 0, cpPtr, cpLen);
            }

            try
            {
                // release travels as 1 or 0. Per the summary, true asks the server to free the
                // continuation point.
                var sc = (StatusCode)DLL.GarlavexUa_Session_BrowseNext(
                    Handle,
                    release ? 1 : 0,
                    cpPtr, cpLen,
                    out IntPtr resultPtr);

                if (sc != StatusCode.Good)
                {
                    Events.RaiseServerEvent(this, OpcUaEventCategory.Browse,
                        OpcUaEventSeverity.Warn, null, "BrowseNext failed", sc);
                    throw new OpcUaException("BrowseNext failed", sc);
                }

                // A null result gives an empty page with no continuation point, so a paging loop
                // stops.
                if (resultPtr == IntPtr.Zero)
                    return new BrowsePage { References = Array.Empty<OpcUaReference>(), ContinuationPoint = null };

                try
                {
                    var refs = ExtractReferencesFromBrowseResult(resultPtr);
                    // 同时拿续浏览点指针+长度
                    IntPtr cpData = DLL.GarlavexUa_BrowseResult_GetContinuationPoint(
                        resultPtr, out int cpLenOut);
                    byte[] nextCp = null;
                    // The next continuation point is copied into a managed array before the native
                    // result is deleted, because its data lives inside that result.
                    if (cpData != IntPtr.Zero && cpLenOut > 0)
                    {
                        nextCp = new byte[cpLenOut];
                        Marshal.Copy(cpData, nextCp, 0, cpLenOut);
                    }
                    return new BrowsePage { References = refs, ContinuationPoint = nextCp };
                }
                finally
                {
                    DLL.GarlavexUa_BrowseResult_Delete(resultPtr);
                }
            }
            finally
            {
                if (cpPtr != IntPtr.Zero) Marshal.FreeHGlobal(cpPtr);
            }
        }

        /// <summary>包含续节点标记的浏览分页结果。</summary>
        public BrowsePage BrowseWithPaging(string nodeId, NodeClass filter = NodeClass.Unspecified)
        {
            // Same native browse as BrowseCore, but without retry or error classification, and the
            // continuation point is kept for paging.
            var sc = (StatusCode)DLL.GarlavexUa_Session_BrowseNode(
                Handle, nodeId, (int)filter, out IntPtr resultPtr);
            if (sc != StatusCode.Good)
            {
                Events.RaiseServerEvent(this, OpcUaEventCategory.Browse,
                    OpcUaEventSeverity.Warn, nodeId, "BrowseWithPaging failed", sc);
                throw new OpcUaException($"BrowseWithPaging '{nodeId}' failed", sc);
            }

            try
            {
                var refs = ExtractReferencesFromBrowseResult(resultPtr);
                IntPtr cpData = DLL.GarlavexUa_BrowseResult_GetContinuationPoint(
                    resultPtr, out int cpLen);
                // A null continuation point means the native side returned none. A caller then
                // stops, or passes a non-null point to BrowseNext for the next page.
                byte[] cp = null;
                if (cpData != IntPtr.Zero && cpLen > 0)
                {
                    cp = new byte[cpLen];
                    Marshal.Copy(cpData, cp, 0, cpLen);
                }
                return new BrowsePage { References = refs, ContinuationPoint = cp };
            }
            finally
            {
                DLL.GarlavexUa_BrowseResult_Delete(resultPtr);
            }
        }

        /// <summary>从 UaBrowseResult 中批量提取引用列表。</summary>
        private static IReadOnlyList<OpcUaReference> ExtractReferencesFromBrowseResult(IntPtr r)
        {
            // Shared by BrowseCore, BrowseNext and BrowseWithPaging. It reads the result but never
            // deletes it; each caller deletes its own result.
            uint cnt = DLL.GarlavexUa_BrowseResult_GetCount(r);
            var list = new List<OpcUaReference>((int)cnt);
            // One 256-byte buffer is reused for every NodeId string in this result and freed once
            // at the end.
            var buf = Marshal.AllocHGlobal(256);
            try
            {
                for (uint i = 0; i < cnt; i++)
                {
                    var rp = DLL.GarlavexUa_BrowseResult_GetReference(r, i);
                    // Null reference pointers are skipped, so the list can hold fewer than cnt
                    // entries.
                    if (rp == IntPtr.Zero) continue;
                    string bn = Marshal.PtrToStringUTF8(DLL.GarlavexUa_Ref_GetBrowseName(rp));
                    string dn = Marshal.PtrToStringUTF8(DLL.GarlavexUa_Ref_GetDisplayName(rp));
                    int    nc = DLL.GarlavexUa_Ref_GetNodeClass(rp);
                    string nid = null;
                    // When the NodeId cannot be formatted, the reference is still added with
                    // NodeId null.
                    if (DLL.GarlavexUa_Ref_GetNodeIdString(rp, buf, 256) != 0)
                        nid = Marshal.PtrToStringUTF8(buf);
                    list.Add(new OpcUaReference
                    {
                        NodeId     = nid,
                        BrowseName = bn,
                        DisplayName = dn,
                        NodeClass  = (NodeClass)nc
                    });
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
            return list;
        }

        /// <summary>批量翻译浏览路径，将相对路径解析为服务器绝对 NodeId。</summary>
        public IReadOnlyList<TranslateResult> TranslateBrowsePaths(
            IReadOnlyList<(string startNodeId, string path)> paths)
        {
            if (paths == null) throw new ArgumentNullException(nameof(paths));
            int n = paths.Count;
            // An empty list returns without a native call.
            if (n == 0) return Array.Empty<TranslateResult>();

            IntPtr startBuf  = IntPtr.Zero;
            IntPtr pathBuf   = IntPtr.Zero;
            IntPtr outStatus  = IntPtr.Zero;
            var startPtrs = new IntPtr[n];
            var pathPtrs  = new IntPtr[n];
            try
            {
                for (int i = 0; i < n; i++)
                {
                    // A null start node becomes an empty string here, not Root as in Resolve. A
                    // null path also becomes an empty string.
                    startPtrs[i] = Marshal.StringToCoTaskMemUTF8(paths[i].startNodeId ?? "");
                    pathPtrs[i]  = Marshal.StringToCoTaskMemUTF8(paths[i].path ?? "");
                }

                startBuf = Marshal.AllocHGlobal(IntPtr.Size * n);
                pathBuf  = Marshal.AllocHGlobal(IntPtr.Size * n);
                for (int i = 0; i < n; i++)
                {
                    Marshal.WriteIntPtr(startBuf, i * IntPtr.Size, startPtrs[i]);
                    Marshal.WriteIntPtr(pathBuf,  i * IntPtr.Size, pathPtrs[i]);
                }

                // One 4-byte status slot per path, each cleared before the call.
                outStatus  = Marshal.AllocHGlobal(4 * n);
                for (int i = 0; i < n; i++)
                {
                    Marshal.WriteInt32(outStatus,   i * 4,           0);
                }

                // The native side returns the resolved NodeIds as an array of string pointers, and
                // fills outStatus with one status per path.
                var sc = (StatusCode)DLL.GarlavexUa_Session_TranslateBrowsePaths(
                    Handle, startBuf, pathBuf, (uint)n, out IntPtr arr, outStatus);
                if (sc != StatusCode.Good)
                {
                    Events.RaiseServerEvent(this, OpcUaEventCategory.Browse,
                        OpcUaEventSeverity.Warn, null, "TranslateBrowsePaths failed", sc);
                    throw new OpcUaException("TranslateBrowsePaths failed", sc);
                }

                var results = new List<TranslateResult>(n);
                try
                {
                    for (int i = 0; i < n; i++)
                    {
                        string resultId = null;
                        // If no array comes back, every NodeId is null, but each per-path status
                        // is still read from outStatus.
                        if (arr != IntPtr.Zero)
                        {
                            var rp = Marshal.ReadIntPtr(arr, i * IntPtr.Size);
                            if (rp != IntPtr.Zero)
                                resultId = Marshal.PtrToStringUTF8(rp);
                        }
                        var status = (StatusCode)(uint)Marshal.ReadInt32(outStatus, i * 4);
                        results.Add(new TranslateResult { NodeId = resultId, Status = status });
                    }
                }
                finally
                {
                    // Each returned string and then the array itself are released with
                    // GarlavexUa_Free, in a finally block so this also happens if reading throws.
                    if (arr != IntPtr.Zero)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            var rp = Marshal.ReadIntPtr(arr, i * IntPtr.Size);
                            if (rp != IntPtr.Zero) DLL.GarlavexUa_Free(rp);
                        }
                        DLL.GarlavexUa_Free(arr);
                    }
                }
                return results;
            }
            finally
            {
                if (outStatus != IntPtr.Zero) Marshal.FreeHGlobal(outStatus);
                if (pathBuf   != IntPtr.Zero) Marshal.FreeHGlobal(pathBuf);
                if (startBuf  != IntPtr.Zero) Marshal.FreeHGlobal(startBuf);
                // The CoTaskMem strings are freed after the native call has returned, whether or
                // not it succeeded.
                for (int i = 0; i < n; i++)
                {
                    if (startPtrs[i] != IntPtr.Zero) Marshal.FreeCoTaskMem(startPtrs[i]);
                    if (pathPtrs[i]  != IntPtr.Zero) Marshal.FreeCoTaskMem(pathPtrs[i]);
                }
            }
        }

        /// <summary>
        /// 注册指定节点（RegisterNodes）。
        /// 返回服务器登记后的 NodeId 列表，顺序与输入一致；未返回的项为 null。
        /// </summary>
        public IReadOnlyList<string> RegisterNodes(IReadOnlyList<string> nodeIds)
        {
            if (nodeIds == null) throw new ArgumentNullException(nameof(nodeIds));
            int n = nodeIds.Count;
            // An empty list returns an empty array without a native call.
            if (n == 0) return Array.Empty<string>();

            IntPtr nodeIdsBuf = IntPtr.Zero;
            var idPtrs = new IntPtr[n];
            try
            {
                // A null NodeId is sent as an empty string. Its result position may then come back
                // null.
                for (int i = 0; i < n; i++)
                    idPtrs[i] = Marshal.StringToCoTaskMemUTF8(nodeIds[i] ?? "");

                nodeIdsBuf = Marshal.AllocHGlobal(IntPtr.Size * n);

                for (int i = 0; i < n; i++)
                    Marshal.WriteIntPtr(nodeIdsBuf, i * IntPtr.Size, idPtrs[i]);

                // Registered ids come back as an array of native string pointers, in input order.
                var sc = (StatusCode)DLL.GarlavexUa_Session_RegisterNodes(
                    Handle, nodeIdsBuf, (uint)n, out IntPtr registeredPtrs);
                if (sc != StatusCode.Good)
                    throw new OpcUaException("RegisterNodes failed", sc);

                var registered = new List<string>(n);
                try
                {
                    for (int i = 0; i < n; i++)
                    {
                        string regId = null;
                        // A missing array or a null entry becomes null in the same position, so
                        // the list always has n entries.
                        if (registeredPtrs != IntPtr.Zero)
                        {
                            var rp = Marshal.ReadIntPtr(registeredPtrs, i * IntPtr.Size);
                            if (rp != IntPtr.Zero)
                                regId = Marshal.PtrToStringUTF8(rp);
                        }
                        registered.Add(regId);
                    }
                }
                finally
                {
                    // Each returned string and the array are freed with GarlavexUa_Free after they
                    // have been copied into managed strings.
                    if (registeredPtrs != IntPtr.Zero)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            var rp = Marshal.ReadIntPtr(registeredPtrs, i * IntPtr.Size);
                            if (rp != IntPtr.Zero) DLL.GarlavexUa_Free(rp);
                        }
                        DLL.GarlavexUa_Free(registeredPtrs);
                    }
                }
                return registered;
            }
            finally
            {
                if (nodeIdsBuf != IntPtr.Zero) Marshal.FreeHGlobal(nodeIdsBuf);
                for (int i = 0; i < n; i++)
                    if (idPtrs[i] != IntPtr.Zero) Marshal.FreeCoTaskMem(idPtrs[i]);
            }
        }

        /// <summary>注销已注册的节点。</summary>
        public StatusCode UnregisterNodes(IReadOnlyList<string> registeredNodeIds)
        {
            if (registeredNodeIds == null) throw new ArgumentNullException(nameof(registeredNodeIds));
            int n = registeredNodeIds.Count;
            // An empty list returns Good without a native call.
            if (n == 0) return StatusCode.Good;

            IntPtr nodesBuf = IntPtr.Zero;
            var idPtrs = new IntPtr[n];
            try
            {
                for (int i = 0; i < n; i++)
                    idPtrs[i] = Marshal.StringToCoTaskMemUTF8(registeredNodeIds[i] ?? "");

                nodesBuf = Marshal.AllocHGlobal(IntPtr.Size * n);
                for (int i = 0; i < n; i++)
                    Marshal.WriteIntPtr(nodesBuf, i * IntPtr.Size, idPtrs[i]);

                // The native status is returned rather than thrown. The finally block still frees
                // the strings after the call.
                return (StatusCode)DLL.GarlavexUa_Session_UnregisterNodes(Handle, nodesBuf, (uint)n);
            }
            finally
            {
                if (nodesBuf != IntPtr.Zero) Marshal.FreeHGlobal(nodesBuf);
                for (int i = 0; i < n; i++)
                    if (idPtrs[i] != IntPtr.Zero) Marshal.FreeCoTaskMem(idPtrs[i]);
            }
        }

        // ===================== 生命周期 =====================

        // 进程内唯一的协议栈初始化。Ref Counting 保证最后一个 Session 全部 Dispose 才真正 Shutdown。
        private static int _refCount = 0;
        /// <summary>
        /// Guards _refCount. Every initialize and shutdown decision is taken under this lock, so
        /// concurrent constructors and Dispose calls cannot both see a count of 0.
        /// </summary>
        private static readonly object s_initLock = new object();

        private static void EnsureStackInitialized()
        {
            lock (s_initLock)
            {
                // Only the first live instance initializes the stack. Later instances just
                // increment the count.
                if (_refCount == 0)
                {
                    DLL.GarlavexUa_Initialize();
                }
                _refCount++;
            }
        }

        public void Dispose()
        {
            // Repeated Dispose calls return immediately, so the reference count is decremented
            // once per instance.
            if (_disposed) return;
            _disposed = true;

            // 顺序很关键：先关保活 Timer → 关闭会话并释放 C++ 对象 →
            // 再释放本类持有的 native 字符串内存 → 最后递减 ref count。
            // 若先 FreeCoTaskMem 再 Close，native 仍调用回调时可能访问已释放内存。
            StopKeepAlive();
            // Handle is 0 when Session_Create failed, so Close is skipped on that path.
            if (Handle != 0)
            {
                DLL.GarlavexUa_Session_Close(Handle);
                Handle = 0;
            }
            // Each pointer is freed and then zeroed, so no string is freed twice.
            if (_endpointPtr != IntPtr.Zero) { Marshal.FreeCoTaskMem(_endpointPtr); _endpointPtr = IntPtr.Zero; }
            if (_policyPtr != IntPtr.Zero) { Marshal.FreeCoTaskMem(_policyPtr); _policyPtr = IntPtr.Zero; }
            if (_userPtr != IntPtr.Zero) { Marshal.FreeCoTaskMem(_userPtr); _userPtr = IntPtr.Zero; }
            if (_pwdPtr != IntPtr.Zero) { Marshal.FreeCoTaskMem(_pwdPtr); _pwdPtr = IntPtr.Zero; }
            if (_certPathPtr != IntPtr.Zero) { Marshal.FreeCoTaskMem(_certPathPtr); _certPathPtr = IntPtr.Zero; }
            if (_clientKeyPathPtr != IntPtr.Zero) { Marshal.FreeCoTaskMem(_clientKeyPathPtr); _clientKeyPathPtr = IntPtr.Zero; }
            if (_serverCertPathPtr != IntPtr.Zero) { Marshal.FreeCoTaskMem(_serverCertPathPtr); _serverCertPathPtr = IntPtr.Zero; }

            lock (s_initLock)
            {
                // The instance that brings the count to 0 shuts the stack down. A later
                // constructor then initializes it again.
                _refCount--;
                if (_refCount == 0)
                    DLL.GarlavexUa_Shutdown();
            }
        }
        // ===================== 私有字段 =====================
        private nint _endpointPtr, _policyPtr, _userPtr, _pwdPtr, _certPathPtr, _clientKeyPathPtr, _serverCertPathPtr;
        /// <summary>
        /// Holds the callback delegate for as long as this object lives, matching the pointer given
        /// to the native session.
        /// </summary>
        private DLL.OnSessionStateChange _stateCallback;
        /// <summary>
        /// Starts at the enum's default value until the first native callback. Disconnect also sets
        /// it after raising its manual events.
        /// </summary>
        private SessionState _lastState;
        private bool _disposed = false;

        // ===================== 错误分类与重试 =====================

        private static bool IsSessionFault(StatusCode sc)
        {
            // These five codes mean the session or channel is gone. Only they trigger a reconnect
            // in RetryOnSessionFault or make Write throw.
            return sc == StatusCode.BadServerNotConnected
                || sc == StatusCode.BadSessionIdInvalid
                || sc == StatusCode.BadSessionClosed
                || sc == StatusCode.BadConnectionClosed
                || sc == (StatusCode)SC_BadSecureChannelClosed;
        }

        private static bool IsNodeRemoved(StatusCode sc)
        {
            // Unknown and invalid NodeIds both count as a removed node for event classification.
            return sc == StatusCode.BadNodeIdUnknown || sc == StatusCode.BadNodeIdInvalid;
        }

        private static bool IsAccessDenied(StatusCode sc)
        {
            return sc == StatusCode.BadUserAccessDenied;
        }

        private static bool IsTypeMismatch(StatusCode sc)
        {
            return sc == StatusCode.BadTypeMismatch;
        }

        /// <summary>会话类故障时尝试重连后再执行，最多重试 maxRetry 次。</summary>
        private T RetryOnSessionFault<T>(Func<T> action, int maxRetry = 1)
        {
            // With the default maxRetry of 1: attempt 0 fails with a session fault, a SessionLost
            // event is raised and a reconnect is tried; attempt 1 then returns its result or
            // throws whatever it hits.
            for (int attempt = 0; attempt <= maxRetry; attempt++)
            {
                try
                {
                    // Exceptions that are not session faults, and any failure on the last attempt,
                    // are not caught and go straight to the caller.
                    return action();
                }
                catch (OpcUaException ex) when (IsSessionFault(ex.StatusCode) && attempt < maxRetry)
                {
                    Events.RaiseServerEvent(this, OpcUaEventCategory.SessionLost, OpcUaEventSeverity.Warn,
                        EndpointUrl ?? "", $"session fault, attempt reconnect (try {attempt + 1}/{maxRetry + 1})", ex.StatusCode);
                    // A failed reconnect is ignored here; the next attempt reports whatever error
                    // it meets.
                    try { TryReconnect(); } catch { }
                }
            }
            // Reached only when maxRetry is negative, so the loop never runs; the action then runs
            // once without retry.
            return action();
        }

        private void TryReconnect()
        {
            // Any error from the native disconnect is ignored, and a connect is always tried
            // afterwards. Keep-alive and publishing are not restarted here.
            try { DLL.GarlavexUa_Session_Disconnect(Handle); } catch { }
            var sc = (StatusCode)DLL.GarlavexUa_Session_Connect(Handle);
            if (sc != StatusCode.Good)
                throw new OpcUaException("Reconnect failed", sc);
        }

        /// <summary>按错误类别派发服务器事件。</summary>
        private void PushClassifiedError(string nodeId, string opName, StatusCode sc)
        {
            // The checks run in a fixed order, and the first match raises the only event. A code
            // outside these four groups, such as a timeout, raises nothing.
            if (sc == StatusCode.Good) return;
            if (IsNodeRemoved(sc))
            {
                // The message appends the NodeId even when it is null. The event's own node field
                // falls back to an empty string.
                Events.RaiseServerEvent(this, OpcUaEventCategory.NodeRemoved, OpcUaEventSeverity.Warn,
                    nodeId ?? "", opName + ": 节点不存在 (NodeId=" + nodeId + ")", sc);
                return;
            }
            if (IsSessionFault(sc))
            {
                Events.RaiseServerEvent(this, OpcUaEventCategory.SessionLost, OpcUaEventSeverity.Warn,
                    nodeId ?? "", opName + ": 会话已关闭", sc);
                return;
            }
            if (IsAccessDenied(sc))
            {
                Events.RaiseServerEvent(this, OpcUaEventCategory.SecurityError, OpcUaEventSeverity.Warn,
                    nodeId ?? "", opName + ": 用户无权限", sc);
                return;
            }
            if (IsTypeMismatch(sc))
            {
                // BadTypeMismatch is reported as a ProtocolError category event. For example,
                // writing a string to an integer node returns this code and raises that event.
                Events.RaiseServerEvent(this, OpcUaEventCategory.ProtocolError, OpcUaEventSeverity.Warn,
                    nodeId ?? "", opName + ": 类型不匹配", sc);
            }
        }

        // ===================== 不抛异常的安全版 =====================

        /// <summary>浏览（安全版）：失败时返回状态码与空列表。</summary>
        public (StatusCode status, IReadOnlyList<OpcUaReference> references) BrowseSafe(
            string nodeId, NodeClass filter = NodeClass.Unspecified)
        {
            // An OpcUaException's status is returned with an empty list. Any other exception, such
            // as an invalid argument, becomes BadInternalError.
            try { return (StatusCode.Good, Browse(nodeId, filter)); }
            catch (OpcUaException ex) { return (ex.StatusCode, Array.Empty<OpcUaReference>()); }
            catch { return ((StatusCode)SC_BadInternalError, Array.Empty<OpcUaReference>()); }
        }

        /// <summary>读（安全版）：失败时返回状态码与 null。</summary>
        public (StatusCode status, DataValue value) ReadSafe(string nodeId, AttributeId attribute = AttributeId.Value)
        {
            // On failure the value is null, so callers must check the status before using it.
            try { return (StatusCode.Good, Read(nodeId, attribute)); }
            catch (OpcUaException ex) { return (ex.StatusCode, null); }
            catch { return ((StatusCode)SC_BadInternalError, null); }
        }

        /// <summary>写（安全版）：失败时返回状态码。</summary>
        public StatusCode WriteSafe(string nodeId, Variant value, AttributeId attribute = AttributeId.Value)
        {
            // Write already returns non-session failures. Only a thrown session fault or an
            // argument error is mapped here.
            try { return Write(nodeId, value, attribute); }
            catch (OpcUaException ex) { return ex.StatusCode; }
            catch { return (StatusCode)SC_BadInternalError; }
        }

        /// <summary>方法调用（安全版）：失败时返回状态码与空输出。</summary>
        public (StatusCode status, IReadOnlyList<Variant> outputs) CallSafe(
            string objectNodeId, string methodNodeId, params Variant[] inputs)
        {
            // On success the caller owns and must dispose the returned Variants.
            try { return (StatusCode.Good, Call(objectNodeId, methodNodeId, inputs)); }
            catch (OpcUaException ex) { return (ex.StatusCode, Array.Empty<Variant>()); }
            catch { return ((StatusCode)SC_BadInternalError, Array.Empty<Variant>()); }
        }

        // ==================== 历史数据编辑 ====================

        /// <summary>
        /// HistoryReadModified：读取时间范围内的修改后值。
        /// </summary>
        /// <param name="maxValues">单次最大数，0 = 服务器策略</param>
        /// <param name="returnBounds">true 同时返回区间边界值</param>
        public IReadOnlyList<DataValue> ReadHistoryModified(string nodeId, DateTime start, DateTime end,
                                                             uint maxValues = 0, bool returnBounds = false)
        {
            // Unlike ReadHistory, this is not retried and raises no classified error event.
            if (string.IsNullOrEmpty(nodeId)) throw new ArgumentNullException(nameof(nodeId));
            long s = start.ToFileTimeUtc();
            long e = end.ToFileTimeUtc();
            // returnBounds travels as 1 or 0. The array is converted and freed by
            // BuildDataValueList.
            var sc = (StatusCode)DLL.GarlavexUa_Session_HistoryReadModified(
                Handle, nodeId, s, e, maxValues, returnBounds ? 1 : 0,
                out IntPtr arr, out uint cnt);
            if (sc != StatusCode.Good)
            {
                Events.RaiseServerEvent(this, OpcUaEventCategory.HistoryRead,
                    OpcUaEventSeverity.Warn, nodeId, "HistoryReadModified failed", sc);
                throw new OpcUaException($"HistoryReadModified '{nodeId}' failed", sc);
            }
            Events.RaiseServerEvent(this, OpcUaEventCategory.HistoryRead,
                OpcUaEventSeverity.Info, nodeId, $"HistoryReadModified ok, {cnt} records", StatusCode.Good);
            return BuildDataValueList(arr, cnt);
        }

        /// <summary>
        /// HistoryReadAtTime：指定一组时间点，服务器返回这些时间点上的值。
        /// </summary>
        public IReadOnlyList<DataValue> ReadHistoryAtTime(string nodeId, IReadOnlyList<DateTime> times,
                                                           bool useSimpleBounds = true)
        {
            if (string.IsNullOrEmpty(nodeId)) throw new ArgumentNullException(nameof(nodeId));
            if (times == null) throw new ArgumentNullException(nameof(times));
            int n = times.Count;
            // An empty list of times returns without a native call.
            if (n == 0) return Array.Empty<DataValue>();

            // One 8-byte FILETIME per requested time, so three times need 24 bytes. Each time is
            // converted with ToFileTimeUtc.
            IntPtr tsBuf = Marshal.AllocHGlobal(8 * n);
            try
            {
                for (int i = 0; i < n; i++)
                    Marshal.WriteInt64(tsBuf, i * 8, times[i].ToFileTimeUtc());

                var sc = (StatusCode)DLL.GarlavexUa_Session_HistoryReadAtTime(
                    Handle, nodeId, tsBuf, (uint)n, useSimpleBounds ? 1 : 0,
                    out IntPtr arr, out uint cnt);
                if (sc != StatusCode.Good)
                {
                    Events.RaiseServerEvent(this, OpcUaEventCategory.HistoryRead,
                        OpcUaEventSeverity.Warn, nodeId, "HistoryReadAtTime failed", sc);
                    throw new OpcUaException($"HistoryReadAtTime '{nodeId}' failed", sc);
                }
                // The message shows returned against requested, for example 2/3 when only two of
                // three times produced values.
                Events.RaiseServerEvent(this, OpcUaEventCategory.HistoryRead,
                    OpcUaEventSeverity.Info, nodeId, $"HistoryReadAtTime ok, {cnt}/{n} points", StatusCode.Good);
                return BuildDataValueList(arr, cnt);
            }
            finally
            {
                Marshal.FreeHGlobal(tsBuf);
            }
        }

        /// <summary>
        /// 按聚合函数做分桶处理的历史读（HistoryReadProcessed）。
        /// 例如：以 1 分钟的间隔对时间段做平均、最小、最大。
        /// aggregateNodeId: 聚合函数节点 ID。
        /// </summary>
        public IReadOnlyList<DataValue> ReadHistoryProcessed(string nodeId, DateTime start, DateTime end,
                                                              TimeSpan processingInterval, string aggregateNodeId)
        {
            if (string.IsNullOrEmpty(nodeId))    throw new ArgumentNullException(nameof(nodeId));
            if (string.IsNullOrEmpty(aggregateNodeId)) throw new ArgumentNullException(nameof(aggregateNodeId));
            // A zero or negative interval is rejected before any native call.
            if (processingInterval <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(processingInterval));

            long s = start.ToFileTimeUtc();
            long e = end.ToFileTimeUtc();
            // The interval is sent as fractional milliseconds, so TimeSpan.FromMinutes(1) becomes
            // 60000.
            double intervalMs = processingInterval.TotalMilliseconds;

            var sc = (StatusCode)DLL.GarlavexUa_Session_HistoryReadProcessed(
                Handle, nodeId, s, e, intervalMs, aggregateNodeId,
                out IntPtr arr, out uint cnt);
            if (sc != StatusCode.Good)
            {
                Events.RaiseServerEvent(this, OpcUaEventCategory.HistoryRead,
                    OpcUaEventSeverity.Warn, nodeId, $"HistoryReadProcessed[{aggregateNodeId}] failed", sc);
                throw new OpcUaException($"HistoryReadProcessed '{nodeId}' failed", sc);
            }
            Events.RaiseServerEvent(this, OpcUaEventCategory.HistoryRead,
                OpcUaEventSeverity.Info, nodeId, $"HistoryReadProcessed[{aggregateNodeId}] ok, {cnt} buckets", StatusCode.Good);
            return BuildDataValueList(arr, cnt);
        }

        /// <summary>
        /// Events 版本的历史读取：读取指定节点的历史事件记录
        /// （HistoryReadEvents）。对"报警/事件"类节点有用。
        /// </summary>
        public IReadOnlyList<HistoryEventArgs> ReadHistoryEvents(string nodeId, DateTime start, DateTime end,
                                                                  uint maxEvents = 0)
        {
            if (string.IsNullOrEmpty(nodeId)) throw new ArgumentNullException(nameof(nodeId));
            long s = start.ToFileTimeUtc();
            long e = end.ToFileTimeUtc();

            var sc = (StatusCode)DLL.GarlavexUa_Session_HistoryReadEvents(
                Handle, nodeId, s, e, maxEvents, out IntPtr arr, out uint cnt);
            if (sc != StatusCode.Good)
            {
                Events.RaiseServerEvent(this, OpcUaEventCategory.HistoryRead,
                    OpcUaEventSeverity.Warn, nodeId, "HistoryReadEvents failed", sc);
                throw new OpcUaException($"HistoryReadEvents '{nodeId}' failed", sc);
            }
            Events.RaiseServerEvent(this, OpcUaEventCategory.HistoryRead,
                OpcUaEventSeverity.Info, nodeId, $"HistoryReadEvents ok, {cnt} events", StatusCode.Good);

            var list = new List<HistoryEventArgs>((int)cnt);
            try
            {
                // An empty or missing result returns the empty list. The finally block still runs
                // and deletes a non-null array.
                if (arr == IntPtr.Zero || cnt == 0) return list;
                for (uint i = 0; i < cnt; i++)
                {
                    IntPtr evPtr = Marshal.ReadIntPtr(arr, (int)i * IntPtr.Size);
                    if (evPtr == IntPtr.Zero) continue;
                    // Each event struct is copied. Its strings and time are read the same way as
                    // in the live event callback of SubscribeEvents.
                    var ev = Marshal.PtrToStructure<DLL.GarlavexUaEvent>(evPtr);
                    list.Add(new HistoryEventArgs
                    {
                        Severity = ev.severity,
                        Message = ev.message != IntPtr.Zero ? Marshal.PtrToStringUTF8(ev.message) : null,
                        SourceName = ev.source_name != IntPtr.Zero ? Marshal.PtrToStringUTF8(ev.source_name) : null,
                        Time = ev.time > 0 ? DateTime.FromFileTimeUtc(ev.time) : null,
                        EventType = ev.event_type != IntPtr.Zero ? Marshal.PtrToStringUTF8(ev.event_type) : null
                    });
                }
            }
            finally
            {
                // 释放 native 分配的 count 个事件及数组本身
                if (arr != IntPtr.Zero)
                    DLL.GarlavexUa_EventArray_Delete(arr, cnt);
            }
            return list;
        }

        /// <summary>
        /// 通用历史写：按 updateType 更新历史数据值。
        /// 返回每条值的 StatusCode。
        /// </summary>
        public IReadOnlyList<StatusCode> UpdateHistory(string nodeId, HistoryUpdateType updateType,
                                                       IReadOnlyList<DataValue> values)
        {
            if (string.IsNullOrEmpty(nodeId)) throw new ArgumentNullException(nameof(nodeId));
            if (values == null) throw new ArgumentNullException(nameof(values));
            int n = values.Count;
            // An empty list returns without a native call.
            if (n == 0) return Array.Empty<StatusCode>();

            // Both buffers are allocated before the try and freed in its finally, including when
            // argument validation below throws.
            IntPtr valPtrs = Marshal.AllocHGlobal(IntPtr.Size * n);
            IntPtr scOut   = Marshal.AllocHGlobal(4 * n);
            try
            {
                for (int i = 0; i < n; i++)
                {
                    // A null value or one without a native handle throws ArgumentException. This
                    // happens before the native call, so no part of the batch is sent.
                    if (values[i] == null || values[i].Handle == IntPtr.Zero)
                        throw new ArgumentException($"values[{i}] 为 null", nameof(values));
                    Marshal.WriteIntPtr(valPtrs, i * IntPtr.Size, values[i].Handle);
                    // Each status slot is cleared before the call.
                    Marshal.WriteInt32(scOut, i * 4, 0);
                }

                var sc = (StatusCode)DLL.GarlavexUa_Session_HistoryUpdateData(
                    Handle, nodeId, (int)updateType, valPtrs, (uint)n, scOut);
                // A failure of the whole request throws. Per-value failures come back in the
                // returned list instead.
                if (sc != StatusCode.Good)
                {
                    Events.RaiseServerEvent(this, OpcUaEventCategory.HistoryRead,
                        OpcUaEventSeverity.Warn, nodeId, $"HistoryUpdate[{updateType}] failed", sc);
                    throw new OpcUaException($"HistoryUpdate '{nodeId}' failed", sc);
                }
                Events.RaiseServerEvent(this, OpcUaEventCategory.HistoryRead,
                    OpcUaEventSeverity.Info, nodeId, $"HistoryUpdate[{updateType}] ok, {n} ops", StatusCode.Good);

                var result = new List<StatusCode>(n);
                // Per-value statuses are returned in input order.
                for (int i = 0; i < n; i++)
                    result.Add((StatusCode)(uint)Marshal.ReadInt32(scOut, i * 4));
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(scOut);
                Marshal.FreeHGlobal(valPtrs);
            }
        }

        /// <summary>
        /// 按时间范围删除历史值。deleteModifiedToo=true 同时删除 modified 版本。
        /// </summary>
        public StatusCode DeleteHistoryRange(string nodeId, DateTime start, DateTime end,
                                             bool deleteModifiedToo = false)
        {
            if (string.IsNullOrEmpty(nodeId)) throw new ArgumentNullException(nameof(nodeId));
            long s = start.ToFileTimeUtc();
            long e = end.ToFileTimeUtc();
            // The status is returned rather than thrown. Only a null or empty NodeId, or an
            // out-of-range DateTime, throws.
            var sc = (StatusCode)DLL.GarlavexUa_Session_HistoryDeleteRange(
                Handle, nodeId, s, e, deleteModifiedToo ? 1 : 0);
            var sev = sc == StatusCode.Good ? OpcUaEventSeverity.Info : OpcUaEventSeverity.Warn;
            Events.RaiseServerEvent(this, OpcUaEventCategory.HistoryRead, sev, nodeId,
                $"HistoryDeleteRange (modified={deleteModifiedToo})", sc);
            return sc;
        }

        /// <summary>读历史（安全版）：失败时返回状态码与空列表。</summary>
        public (StatusCode status, IReadOnlyList<DataValue> values) ReadHistorySafe(
            string nodeId, DateTime start, DateTime end, uint maxValues = 0)
        {
            try { return (StatusCode.Good, ReadHistory(nodeId, start, end, maxValues)); }
            catch (OpcUaException ex) { return (ex.StatusCode, Array.Empty<DataValue>()); }
            catch { return ((StatusCode)SC_BadInternalError, Array.Empty<DataValue>()); }
        }

        // ===================== 私有辅助方法 =====================

        /// <summary>把 native 产生的 DataValue* 数组转为托管列表；数组指针整体释放。</summary>
        private static List<DataValue> BuildDataValueList(IntPtr arrPtr, uint count)
        {
            var list = new List<DataValue>((int)count);
            try
            {
                // A null array or a count of 0 returns an empty list. The finally block still
                // frees the array when it is non-null.
                if (arrPtr == IntPtr.Zero || count == 0) return list;
                for (uint i = 0; i < count; i++)
                {
                    IntPtr dv = Marshal.ReadIntPtr(arrPtr, (int)i * IntPtr.Size);
                    // Each non-null element becomes an owning DataValue. Null elements are
                    // dropped, so the list can be shorter than count.
                    if (dv != IntPtr.Zero)
                        list.Add(new DataValue(dv, ownsHandle: true));
                }
            }
            catch { }
            finally
            {
                // Only the outer array is freed; the element pointers now belong to the DataValue
                // objects in the list.
                if (arrPtr != IntPtr.Zero)
                    DLL.GarlavexUa_Free(arrPtr);
            }
            return list;
        }
    }
}
