/*
 * Carries one monitored item's status plus the sampling interval and queue size it was revised to.
 */
namespace FenleVo
{

/// <summary>单条 MI revise 后的结果.</summary>
public sealed class ModifyMonitoredItemResult
{
    public StatusCode Status                 { get; init; }
    public double     RevisedSamplingIntervalMs { get; init; }
    public uint       RevisedQueueSize          { get; init; }
}
}
