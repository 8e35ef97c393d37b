namespace FenleVo
{

/// <summary>ModifySubscription 异步返回值(stack 会 revise PI / lifetime / maxKeepAlive).</summary>
public sealed class ModifySubscriptionResult
{
    public double RevisedPublishingIntervalMs { get; init; }
    public uint   RevisedLifetimeCount        { get; init; }
    public uint   RevisedMaxKeepAliveCount    { get; init; }
}
}
