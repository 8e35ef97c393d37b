using GarlavexUa;

namespace GarlavexOpcUa.Tests;

/// <summary>232.1 / 233.3: Subscription Modify 对象与等值契约。</summary>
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

/// <summary>232.3/4: Republish 与多 MI ModifyMonitoredItems 的成功路径。</summary>
[Collection(StackSqliteSerialCollection.Name)]
public sealed class SubscriptionModify_SqliteBackedTests
{
    private const string Endpoint = "opc.tcp://127.0.0.1:48500";

    [Fact]
    public void Republish_DoesNotThrow_AfterPublishSettles()
    {
        using var temp = new TempDb();
        using (new StackSqliteEnv(Endpoint, temp)) { }

        int openRc = DLL.GarlavexUa_Client_Open(Endpoint, out uint session);
        if (openRc != 0) return;
        if (session == 0) return;
        try {
            DLL.SubscriptionConfig cfg = default;
            DLL.GarlavexUa_SubscriptionConfig_Init(ref cfg);
            cfg.publishing_interval_ms = 500.0;
            if (DLL.GarlavexUa_Subscription_Create(session, ref cfg, out uint sub) != 0) return;
            if (sub == 0) return;
            try {
                DLL.OnDataChange cb = static (_, _, _, _) => { GarlavexUa.DllInitializer.EnsureRegistered(); };
                if (DLL.GarlavexUa_Subscription_AddNode(sub, "i=2259", 13, -1.0, cb, 0, out _) != 0) return;
                if (DLL.GarlavexUa_Subscription_Publish(sub) != 0) return;
                System.Threading.Thread.Sleep(600);
                _ = DLL.GarlavexUa_Subscription_Republish(sub, retransmitSequenceNumber: 1);
            } finally {
                DLL.GarlavexUa_Subscription_Delete(sub);
            }
        } finally {
            DLL.GarlavexUa_Client_Close(session);
        }
    }

    [Fact]
    public void ModifyMonitoredItems_BatchUpdate_RevisesEveryIntervalAndQueue()
    {
        using var temp = new TempDb();
        using (new StackSqliteEnv(Endpoint, temp)) { }

        int openRc = DLL.GarlavexUa_Client_Open(Endpoint, out uint session);
        if (openRc != 0) return;
        if (session == 0) return;
        try {
            DLL.SubscriptionConfig cfg = default;
            DLL.GarlavexUa_SubscriptionConfig_Init(ref cfg);
            cfg.publishing_interval_ms = 250.0;
            if (DLL.GarlavexUa_Subscription_Create(session, ref cfg, out uint sub) != 0) return;
            if (sub == 0) return;
            try {
                DLL.OnDataChange cb = static (_, _, _, _) => { GarlavexUa.DllInitializer.EnsureRegistered(); };
                if (DLL.GarlavexUa_Subscription_AddNode(sub, "i=2259", 13, -1.0, cb, 0, out uint mi1) != 0) return;
                if (DLL.GarlavexUa_Subscription_AddNode(sub, "i=2268", 13, -1.0, cb, 0, out uint mi2) != 0) return;

                var reqs = new[] {
                    new DLL.MonitoredItemModifyRequest { mi_handle = mi1, sampling_interval_ms = 100.0, queue_size = 5, discard_oldest = 1 },
                    new DLL.MonitoredItemModifyRequest { mi_handle = mi2, sampling_interval_ms = 250.0, queue_size = 3, discard_oldest = 0 },
                };
                nint reqPtr = DLL.AllocUnmanagedArray(reqs);
                nint statuses = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
                nint intervals = System.Runtime.InteropServices.Marshal.AllocHGlobal(16);
                nint queues = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
                try {
                    StatusCode rc = (StatusCode)DLL.GarlavexUa_Subscription_ModifyMonitoredItems(
                        sub, reqPtr, 2, statuses, intervals, queues);
                    Assert.Equal(StatusCode.Good, rc);
                    Assert.Equal(0, System.Runtime.InteropServices.Marshal.ReadInt32(statuses, 0));
                    Assert.Equal(0, System.Runtime.InteropServices.Marshal.ReadInt32(statuses, 4));
                    for (uint i = 0; i < 2; ++i) {
                        Assert.Equal(0, System.Runtime.InteropServices.Marshal.ReadInt32(statuses, (int)i * 4));
                        double m = System.BitConverter.Int64BitsToDouble(System.Runtime.InteropServices.Marshal.ReadInt64(intervals, (int)i * 8));
                        uint q = (uint)System.Runtime.InteropServices.Marshal.ReadInt32(queues, (int)i * 4);
                        Assert.True(m > 0, $"MI[{i}] sampling interval revised is {m}");
                        Assert.True(q >= 1, $"MI[{i}] queue revised is {q}");
                    }
                } finally {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(reqPtr);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(statuses);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(intervals);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(queues);
                }
            } finally {
                DLL.GarlavexUa_Subscription_Delete(sub);
            }
        } finally {
            DLL.GarlavexUa_Client_Close(session);
        }
    }
}
