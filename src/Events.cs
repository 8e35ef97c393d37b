using System;

namespace FenleVo
{
    /// <summary>会话状态变化事件参数。</summary>
    public sealed class SessionStateChangedEventArgs : EventArgs
    {
        /// <summary>变化前的状态。</summary>
        public SessionState OldState { get; init; }
        /// <summary>变化后的状态。</summary>
        public SessionState NewState { get; init; }
        /// <summary>状态变化原因 (SDK 错误码)。</summary>
        public StatusCode Reason { get; init; }
        /// <summary>事件发生的 UTC 时间。</summary>
        public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    }

    /// <summary>连接事件参数。</summary>
    public sealed class ConnectionEventArgs : EventArgs
    {
        /// <summary>本次连接目标的 OPC UA endpoint URL。</summary>
        public string? EndpointUrl { get; init; }
        /// <summary>连接结果状态码。</summary>
        public StatusCode StatusCode { get; init; }
        /// <summary>附加描述。</summary>
        public string? Message { get; init; }
        /// <summary>事件发生的 UTC 时间。</summary>
        public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    }

    /// <summary>心跳事件参数, 由后台 keep-alive 周期触发。</summary>
    public sealed class KeepAliveEventArgs : EventArgs
    {
        /// <summary>服务端返回的 ServerTime。</summary>
        public DateTime ServerTimeUtc { get; init; }
        /// <summary>服务端状态码。</summary>
        public StatusCode ServerStatus { get; init; }
        /// <summary>事件发生的 UTC 时间。</summary>
        public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    }

    /// <summary>通讯错误事件参数。</summary>
    public sealed class CommunicationErrorEventArgs : EventArgs
    {
        /// <summary>底层 SDK 错误码。</summary>
        public StatusCode StatusCode { get; init; }
        /// <summary>分类，如 "Browse" / "Read" / "Write" 等。</summary>
        public string? Category { get; init; }
        /// <summary>错误描述。</summary>
        public string? Message { get; init; }
        /// <summary>事件发生的 UTC 时间。</summary>
        public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    }

    /// <summary>订阅丢失事件参数。</summary>
    public sealed class SubscriptionLostEventArgs : EventArgs
    {
        /// <summary>丢失的订阅 id。</summary>
        public uint SubscriptionId { get; init; }
        /// <summary>丢失原因。</summary>
        public StatusCode Reason { get; init; }
        /// <summary>SDK 是否会尝试重建/恢复订阅。</summary>
        public bool WillReconnect { get; init; }
        /// <summary>事件发生的 UTC 时间。</summary>
        public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    }

    /// <summary>
    /// SDK 内部事件条目, 也用于转发订阅上的 state/keepalive 事件。
    /// </summary>
    public sealed class OpcUaEventEntry : EventArgs
    {
        /// <summary>事件分类。</summary>
        public OpcUaEventCategory Category { get; init; }
        /// <summary>事件严重级别。</summary>
        public OpcUaEventSeverity Severity { get; init; }
        /// <summary>关联的 SDK 错误码。</summary>
        public StatusCode StatusCode { get; init; }
        /// <summary>原始载体事件参数; 用于订阅/状态变化转发。</summary>
        public EventArgs? Original { get; init; }
        /// <summary>事件来源描述。</summary>
        public string Source { get; init; } = "";
        /// <summary>事件信息或错误描述。</summary>
        public string Message { get; init; } = "";
        /// <summary>关联节点 NodeId; 与订阅相关事件时可用。</summary>
        public string? NodeId { get; init; }
        /// <summary>订阅 id; 与订阅相关事件时可用。</summary>
        public uint SubscriptionId { get; init; }
        /// <summary>监视项 id; 与 DataChange 事件相关时可用。</summary>
        public uint MonitoredItemId { get; init; }
        /// <summary>事件发生的 UTC 时间。</summary>
        public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    }
}
