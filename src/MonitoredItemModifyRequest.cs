/*
 * Input for modifying one monitored item, found by its handle. By default it keeps the current
 * interval, asks for queue size 1 and discards the oldest entry.
 */
namespace FenleVo
{

/// <summary>ModifyMonitoredItem 异步入参.</summary>
public sealed record MonitoredItemModifyRequest
{
    public uint   MonitoredItemHandle { get; init; }
    /// <summary>-1 = 不变; ≥ 0 = 新采样间隔.</summary>
    public double SamplingIntervalMs  { get; init; } = -1;
    public uint   QueueSize           { get; init; } = 1;
    public bool   DiscardOldest       { get; init; } = true;
}
}
