/*
 * Defines the input and output of a subscription modify: an immutable request record with
 * default-filled init properties, and a result holding the revised publishing interval, lifetime
 * count and keep-alive count.
 */
namespace FenleVo
{

/// <summary>ModifySubscription 异步返回值(stack 会 revise PI / lifetime / maxKeepAlive).</summary>
public sealed class ModifySubscriptionResult
{
    public double RevisedPublishingIntervalMs { get; init; }
    public uint   RevisedLifetimeCount        { get; init; }
    public uint   RevisedMaxKeepAliveCount    { get; init; }
}

/// <summary>ModifySubscription 入参 (默认值与 OpcUaSubscription.Modify 一致).</summary>
public sealed record ModifySubscriptionRequest
{
    /// <summary>
    /// If this is not set, the publishing interval stays 0, while the lifetime and keep-alive
    /// counts default to 1200 and 50.
    /// </summary>
    public double PublishingIntervalMs       { get; init; }
    public uint   LifetimeCount              { get; init; } = 1200;
    public uint   MaxKeepAliveCount          { get; init; } = 50;
    public uint   MaxNotificationsPerPublish { get; init; } = 0;
    public byte   Priority                   { get; init; } = 0;
}
}
