/*
 * Carries one data-change notification to DataChange callbacks: the monitored item handle, node,
 * value as text with its type name, status, and optional source and server timestamps, settable
 * only inside the assembly.
 */
using System;

namespace FenleVo
{
    /// <summary>Arguments passed to DataChange callbacks.</summary>
    public sealed class DataChangeEventArgs : EventArgs
    {
        public uint MonitoredItemHandle { get; internal set; }
        public string NodeId { get; internal set; }
        public string ValueString { get; internal set; }
        public string DataTypeName { get; internal set; }
        public StatusCode Status { get; internal set; }
        public DateTime? SourceTimestamp { get; internal set; }
        public DateTime? ServerTimestamp { get; internal set; }
    }
}
