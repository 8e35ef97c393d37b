/*
 * Tests for the subscription modify types and for modify calls against a running server. The first
 * class checks record semantics: with-expressions copy without changing the original, default
 * instances compare equal, and result fields keep assigned values. The second class connects to a
 * local OPC UA endpoint and exercises Republish and a two-item ModifyMonitoredItems batch; those
 * tests need that server running.
 */
namespace FenleVo.Tests;

/// <summary>Subscription Modify 对象与等值契约。</summary>
public sealed class SubscriptionModifyRequestRecordTests
{
    [Fact]
    public void ModifySubscriptionRequest_WithExpression_ChangesInterval()
    {
        var original = new ModifySubscriptionRequest {
            PublishingIntervalMs = 1000.0,
            LifetimeCount = 1200,
            MaxKeepAliveCount = 50,
            MaxNotificationsPerPublish = 0,
            Priority = 0
        };
        // The with-expression yields a new instance, so the original still holds 1000.0.
        var updated = original with { PublishingIntervalMs = 500.0 };
        Assert.Equal(1000.0, original.PublishingIntervalMs);
        Assert.Equal(500.0,  updated.PublishingIntervalMs);
    }

    [Fact]
    public void ModifySubscriptionResult_Fields_AreSet()
    {
        var r = new ModifySubscriptionResult {
            RevisedPublishingIntervalMs = 750.0,
            RevisedLifetimeCount        = 600,
            RevisedMaxKeepAliveCount    = 30
        };
        Assert.Equal(750.0, r.RevisedPublishingIntervalMs);
        Assert.Equal(600u,  r.RevisedLifetimeCount);
        Assert.Equal(30u,   r.RevisedMaxKeepAliveCount);
    }

    [Fact]
    public void ModifyMonitoredItemRequest_WithExpression_ChangesSampling()
    {
        var original = new MonitoredItemModifyRequest {
            MonitoredItemHandle = 7,
            SamplingIntervalMs  = -1.0,
            QueueSize           = 1,
            DiscardOldest       = true
        };
        var updated = original with { SamplingIntervalMs = 200.0, QueueSize = 5 };
        Assert.Equal(-1.0, original.SamplingIntervalMs);
        Assert.Equal(200.0, updated.SamplingIntervalMs);
        Assert.Equal(5u, updated.QueueSize);
    }

    [Fact]
    public void ModifyMonitoredItemResult_Defaults_AreSafe()
    {
        // Expects a default-constructed result to report Good with zero interval and queue.
        var r = new ModifyMonitoredItemResult();
        Assert.Equal(StatusCode.Good, r.Status);
        Assert.Equal(0.0, r.RevisedSamplingIntervalMs);
        Assert.Equal(0u, r.RevisedQueueSize);
    }

    [Fact]
    public void ModifySubscriptionRequest_DefaultInstances_AreEqual()
    {
        var a = new ModifySubscriptionRequest();
        var b = new ModifySubscriptionRequest();
        Assert.Equal(a, b);
    }

    [Fact]
    public void MonitoredItemModifyRequest_DefaultInstances_AreEqual()
    {
        var a = new MonitoredItemModifyRequest();
        var b = new MonitoredItemModifyRequest();
        Assert.Equal(a, b);
    }
}

/// <summary>Republish 与多 MI ModifyMonitoredItems 的成功路径。</summary>
public sealed class SubscriptionModifyOnServerTests
{
    /// <summary>
    /// Every test in this class connects here.
    /// </summary>
    private const string Endpoint = "opc.tcp://127.0.0.1:48500";

    [Fact]
    public void Republish_DoesNotThrow_AfterPublishSettles()
    {
        using var ua = new GarlavexOpcUa(Endpoint);
        ua.Connect();
        using var sub = ua.CreateSubscription(500.0);
        sub.Add("i=2259");
        // Publishes, then sleeps longer than the 500 ms interval so a publish cycle can complete
        // before sequence number 1 is republished.
        ua.Publish();
        System.Threading.Thread.Sleep(600);
        Assert.Equal(StatusCode.Good, sub.Republish(retransmitSequenceNumber: 1));
    }

    [Fact]
    public void ModifyMonitoredItems_BatchUpdate_RevisesEveryIntervalAndQueue()
    {
        using var ua = new GarlavexOpcUa(Endpoint);
        ua.Connect();
        using var sub = ua.CreateSubscription(250.0);
        uint mi1 = sub.Add("i=2259");
        uint mi2 = sub.Add("i=2258");

        // The second request also turns off discard-oldest, so the batch mixes both flag values.
        var results = sub.ModifyMonitoredItems(new[] {
            new MonitoredItemModifyRequest { MonitoredItemHandle = mi1, SamplingIntervalMs = 100.0, QueueSize = 5, DiscardOldest = true },
            new MonitoredItemModifyRequest { MonitoredItemHandle = mi2, SamplingIntervalMs = 250.0, QueueSize = 3, DiscardOldest = false },
        });
        Assert.Equal(2, results.Count);
        for (int i = 0; i < 2; ++i) {
            Assert.Equal(StatusCode.Good, results[i].Status);
            // Checks only positive and at-least-one bounds rather than the requested values, since
            // the server returns revised figures.
            Assert.True(results[i].RevisedSamplingIntervalMs > 0, $"MI[{i}] sampling interval revised is {results[i].RevisedSamplingIntervalMs}");
            Assert.True(results[i].RevisedQueueSize >= 1, $"MI[{i}] queue revised is {results[i].RevisedQueueSize}");
        }
    }
}
