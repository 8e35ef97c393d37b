/*
 * Drives monitored-item subscriptions, mostly with AutoPublish off, so each Publish call delivers
 * one round of notifications that the test inspects right after. Sim writes Int32 values to the
 * Demo.Bulk items and calls a server method to raise events. Seen records every DataChanged
 * delivery under a lock for later counting. The tests cover adding and removing items, revising
 * subscription and item settings, republishing, deadband filtering, queue overflow, monitoring
 * modes, triggering links, transfer between sessions, and event subscriptions on their own or a
 * shared subscription.
 */
namespace FenleVo.Tests;

/// <summary>Writes the bulk items and asks the server for events (RequestServerStateChange).</summary>
internal static class Sim
{
    public const string ServerEvent = "Server state changed to 0";
    public const StatusCode BadNoSubscription = (StatusCode)0x80790000, BadMessageNotAvailable = (StatusCode)0x807B0000;
    /// <summary>
    /// The index follows a literal 0, so 0 to 9 give Item00 to Item09, while 10 would give Item010.
    /// </summary>
    public static string Item(int i) => $"ns=2;s=Demo.Bulk.Item0{i}";
    /// <summary>
    /// Returns a random multiple of 1000 from 1,000 to 99,999,000. A run's writes, the base plus
    /// offsets up to 61, are then unlikely to repeat a value an item already holds, and a repeated
    /// value would not report as a change.
    /// </summary>
    public static int Base() => Random.Shared.Next(1, 100_000) * 1000;

    public static void Write(GarlavexOpcUa ua, string node, int value)
    {
        using var v = new Variant { Int32 = value };
        // Every write must succeed, so a failed write stops the test before any delivery is
        // checked.
        Assert.Equal(StatusCode.Good, ua.Write(node, v));
    }

    /// <summary>State 0 without restart just emits a server event; with restart the server drops
    /// every session and takes none for downMs.</summary>
    public static void StateChange(GarlavexOpcUa ua, bool restart = false, int downMs = 0)
    {
        // Arguments go in the order the called method takes them: state (4 with restart, 0
        // otherwise), the time the server is back, a seconds value of 0, a reason text and the
        // restart flag; each Variant is disposed when the method returns.
        using var state = new Variant { Int32 = restart ? 4 : 0 };
        using var back = new Variant { DateTime = DateTime.UtcNow.AddMilliseconds(downMs) };
        using var secs = new Variant { UInt32 = 0 };
        using var reason = new Variant();
        reason.SetLocalizedText(null, "subscription tests");
        using var flag = new Variant { Boolean = restart };
        ua.Call("i=2253", "i=12886", state, back, secs, reason, flag);
    }
}

/// <summary>What a subscription's DataChanged delivered, as (node id, value text).</summary>
internal sealed class Seen
{
    private readonly List<(string Node, string Value)> _all = new();
    /// <summary>
    /// The handler adds under the same lock that Count reads under, so recording and counting never
    /// overlap when they run on different threads.
    /// </summary>
    public Seen(OpcUaSubscription sub) => sub.DataChanged += (_, e) => { lock (_all) _all.Add((e.NodeId, e.ValueString)); };
    /// <summary>
    /// Values are compared as text, so an int 5 matches a delivered ValueString of "5".
    /// </summary>
    public int Count(string node, int value) { lock (_all) return _all.Count(x => x == (node, value.ToString())); }
    public bool Has(string node, int value) => Count(node, value) > 0;
    public bool Wait(string node, int value) => StandIn.WaitFor(() => Has(node, value));
}

public sealed class SubscriptionTests
{
    [Fact]
    public void DataSubscription_AddRemove_DeliversByPublishAndAutoPublish()
    {
        using var ua = StandIn.Connect();
        // With AutoPublish off nothing is delivered until Publish is called, and Publish before
        // any subscription exists returns BadNoSubscription.
        ua.AutoPublish = false;
        Assert.Equal(Sim.BadNoSubscription, ua.Publish());
        string a = Sim.Item(0), b = Sim.Item(1), c = Sim.Item(2);
        int v = Sim.Base();
        Sim.Write(ua, a, v);
        using var sub = ua.CreateSubscription(100);
        var seen = new Seen(sub);
        var any = new List<OpcUaEventEntry>();
        ua.Events.Any += (_, e) => { if (e.Category == OpcUaEventCategory.DataChange) lock (any) any.Add(e); };

        uint miA = sub.Add(a);
        // This item monitors DisplayName, so its notification carries the name text Item01 rather
        // than a number.
        sub.Add(b, AttributeId.DisplayName);
        var times = new List<string>();
        sub.DataChanged += (_, e) => { if (e.NodeId == "i=2258") lock (times) times.Add(e.ValueString); };
        sub.Add("i=2258");
        // AddMany reports one status per node instead of throwing. The unknown and the malformed
        // id each get their own code and a handle of 0, while a single Add of the unknown id
        // throws.
        var many = sub.AddMany(new[] { c, "ns=2;s=Nope", "not a node id" });
        Assert.Equal(StatusCode.BadNodeIdUnknown, Assert.Throws<OpcUaException>(() => sub.Add("ns=2;s=Nope")).StatusCode);
        Assert.Equal(new[] { StatusCode.Good, StatusCode.BadNodeIdUnknown, StatusCode.BadNodeIdInvalid }, many.Select(m => m.Status));
        Assert.Equal(0u, many[1].MonitoredItemHandle);
        // Only the items that were created are listed, so both failed ids are absent.
        Assert.Equal(new[] { "i=2258", a, b, c }, sub.MonitoredNodeIds.Order());

        // The first Publish carries each item's initial value, which is how v, written before the
        // item existed, reaches Seen.
        Assert.Equal(StatusCode.Good, ua.Publish());
        Assert.True(seen.Has(a, v));                     // the initial values
        lock (any) Assert.Contains(any, e => e.NodeId == b && e.Message == "Item01");
        Sim.Write(ua, a, v + 1);
        Sim.Write(ua, a, v + 1);                         // the same value again is no change
        ua.Publish();
        // Two writes of v+1 give a single delivery, because the second write leaves the value
        // unchanged.
        Assert.Equal(1, seen.Count(a, v + 1));
        lock (times) Assert.Equal(2, times.Distinct().Count());   // CurrentTime is sampled each cycle
        lock (any) Assert.Contains(any, e => e.NodeId == a && e.Message == (v + 1).ToString());

        sub.Remove(miA);
        // RemoveByNodeId returns how many items it removed, here 1 for c.
        Assert.Equal(1, sub.RemoveByNodeId(c));
        Assert.Equal(new[] { "i=2258", b }, sub.MonitoredNodeIds.Order());
        Sim.Write(ua, a, v + 2);
        Sim.Write(ua, c, v + 2);
        ua.Publish();
        // Once removed, neither item reports its v+2 write.
        Assert.False(seen.Has(a, v + 2) || seen.Has(c, v + 2));

        // With AutoPublish on, the re-added c delivers without a Publish call, so the test polls
        // with Wait.
        ua.AutoPublish = true;
        sub.Add(c);
        Sim.Write(ua, c, v + 3);
        Assert.True(seen.Wait(c, v + 3));
    }

    [Fact]
    public void Modify_PublishingEnabled_Republish()
    {
        using var ua = StandIn.Connect();
        ua.AutoPublish = false;
        using var sub = ua.CreateSubscription(200);
        // Worked numbers: asking for a 10 ms interval, lifetime 5 and keep-alive 10 returns 50 ms,
        // lifetime 30 and keep-alive 10, a lifetime three times the keep-alive count.
        // PublishingIntervalMs then reports the revised 50.
        var r = sub.Modify(10, lifetimeCount: 5, maxKeepAliveCount: 10);
        Assert.Equal((50.0, 30u, 10u), (r.RevisedPublishingIntervalMs, r.RevisedLifetimeCount, r.RevisedMaxKeepAliveCount));
        Assert.Equal(50.0, sub.PublishingIntervalMs);

        string n = Sim.Item(3);
        int v = Sim.Base();
        Sim.Write(ua, n, v);
        var seen = new Seen(sub);
        uint mi = sub.Add(n);
        ua.Publish();                                    // message 1: the initial value
        // While publishing is off the write is still sampled and queued, but Publish does not
        // deliver it until publishing is back on.
        sub.PublishingEnabled = StatusCode.Bad;
        Sim.Write(ua, n, v + 1);
        ua.Publish();
        Assert.False(seen.Has(n, v + 1));                // queued, not delivered
        sub.PublishingEnabled = StatusCode.Good;
        ua.Publish();                                    // message 2
        Assert.Equal(1, seen.Count(n, v + 1));

        // Republish resends a stored message by sequence number: message 2 held v+1 and message 1
        // held v, so each count rises to 2, while sequence 3 was never sent.
        Assert.Equal(StatusCode.Good, sub.Republish(2));
        Assert.Equal(2, seen.Count(n, v + 1));
        Assert.Equal(StatusCode.Good, sub.Republish(1));
        Assert.Equal(2, seen.Count(n, v));
        Assert.Equal(Sim.BadMessageNotAvailable, sub.Republish(3));

        // With at most one notification per publish and an item queue of 2, both following writes
        // are kept, and each Publish delivers only the older one still waiting.
        sub.Modify(50, maxNotificationsPerPublish: 1);
        sub.ModifyItem(mi, -1, 2);
        Sim.Write(ua, n, v + 2);
        Sim.Write(ua, n, v + 3);
        ua.Publish();
        Assert.True(seen.Has(n, v + 2) && !seen.Has(n, v + 3));
        ua.Publish();
        Assert.True(seen.Has(n, v + 3));
    }

    [Fact]
    public void MonitoringMode_ModifyItems_AndDeadbandFilter()
    {
        using var ua = StandIn.Connect();
        ua.AutoPublish = false;
        using var sub = ua.CreateSubscription(100);
        var seen = new Seen(sub);
        string n = Sim.Item(4);
        int v = Sim.Base();
        Sim.Write(ua, n, v);
        // The filter drops any change of 5 or less from the last reported value.
        uint mi = sub.Add(n, AttributeId.Value, 100, MonitoringMode.Reporting, 3, true,
            new DataChangeFilter { DeadbandType = DeadbandType.Absolute, DeadbandValue = 5 });
        ua.Publish();
        foreach (int d in new[] { 3, 10, 15, 21 }) Sim.Write(ua, n, v + d);   // 3 and 15 are within the deadband
        ua.Publish();
        // Worked example against the last reported value: v reports; v+3 differs by 3 and is
        // dropped; v+10 differs by 10 and reports; v+15 differs by exactly 5 from v+10 and is
        // dropped; v+21 differs by 11 and reports.
        Assert.Equal(new[] { true, false, true, false, true },
            new[] { 0, 3, 10, 15, 21 }.Select(d => seen.Has(n, v + d)));

        // A batch modify returns one result per request. The unknown handle 999 fails on its own
        // while the real item is revised, its sampling -1 coming back as 100 ms, the
        // subscription's publishing interval.
        var mod = sub.ModifyMonitoredItems(new[] {
            new MonitoredItemModifyRequest { MonitoredItemHandle = mi, SamplingIntervalMs = -1, QueueSize = 2 },
            new MonitoredItemModifyRequest { MonitoredItemHandle = 999 } });
        Assert.Equal((StatusCode.Good, 100.0, 2u), (mod[0].Status, mod[0].RevisedSamplingIntervalMs, mod[0].RevisedQueueSize));
        Assert.Equal(StatusCode.BadMonitoredItemIdInvalid, mod[1].Status);
        Assert.Equal(StatusCode.Good, sub.ModifyItem(mi, 0, 0).Status);          // queue size 0 is revised to 1
        foreach (int d in new[] { 30, 40 }) Sim.Write(ua, n, v + d);
        ua.Publish();
        // With a queue of 1 that drops the oldest, v+40 overwrites v+30 before Publish, so only
        // v+40 arrives; both differ from v+21 by more than 5.
        Assert.True(!seen.Has(n, v + 30) && seen.Has(n, v + 40));
        sub.ModifyItem(mi, 100, 2, discardOldest: false);
        foreach (int d in new[] { 47, 54, 61 }) Sim.Write(ua, n, v + d);     // the newest is replaced
        ua.Publish();
        // With a queue of 2 that keeps the oldest, v+47 and v+54 fill it and v+61 replaces v+54;
        // each step is 7, above the deadband.
        Assert.Equal(new[] { true, false, true }, new[] { 47, 54, 61 }.Select(d => seen.Has(n, v + d)));

        Assert.Equal(StatusCode.Good, sub.SetMode(mi, MonitoringMode.Disabled));
        Sim.Write(ua, n, v + 50);
        ua.Publish();
        // A disabled item neither samples nor reports.
        Assert.False(seen.Has(n, v + 50));
        // SetMonitoringMode applies one mode to several handles and returns a status for each.
        Assert.Equal(new[] { StatusCode.Good, StatusCode.BadMonitoredItemIdInvalid },
            sub.SetMonitoringMode(MonitoringMode.Reporting, new uint[] { mi, 999 }));
        ua.Publish();
        Assert.True(seen.Has(n, v + 50));                // sampled again when it was enabled
    }

    [Fact]
    public void Triggering_ASamplingItemReportsOnlyWithItsTrigger()
    {
        using var ua = StandIn.Connect();
        ua.AutoPublish = false;
        using var sub = ua.CreateSubscription(100);
        var seen = new Seen(sub);
        string t = Sim.Item(5), l = Sim.Item(6);
        int v = Sim.Base();
        uint miT = sub.Add(t), miL = sub.Add(l);
        ua.Publish();
        // A sampling item queues values but reports only when a linked triggering item reports.
        Assert.Equal(StatusCode.Good, sub.SetMode(miL, MonitoringMode.Sampling));
        // Links are checked one by one: 999 fails while the link to l is made.
        Assert.Equal(new[] { StatusCode.Good, StatusCode.BadMonitoredItemIdInvalid }, sub.AddTriggeringLinks(miT, new uint[] { miL, 999 }));

        Sim.Write(ua, l, v);
        ua.Publish();
        // l's write is sampled but held back, because t has not reported.
        Assert.False(seen.Has(l, v));
        Sim.Write(ua, t, v + 1);
        ua.Publish();
        // t's change reports and brings l's queued sample along with it.
        Assert.True(seen.Has(t, v + 1) && seen.Has(l, v));

        Assert.Equal(new[] { StatusCode.Good }, sub.RemoveTriggeringLinks(miT, new[] { miL }));
        // Removing a link that no longer exists fails with BadMonitoredItemIdInvalid.
        Assert.Equal(new[] { StatusCode.BadMonitoredItemIdInvalid }, sub.RemoveTriggeringLinks(miT, new[] { miL }));
        Sim.Write(ua, l, v + 2);
        Sim.Write(ua, t, v + 3);
        ua.Publish();
        // Without the link, l stays in sampling mode and its v+2 is not reported even when t
        // reports.
        Assert.True(seen.Has(t, v + 3) && !seen.Has(l, v + 2));
    }

    [Fact]
    public void TransferSubscriptions_MovesASubscriptionToAnotherSession()
    {
        using var a = StandIn.Connect();
        using var b = StandIn.Connect();
        // other connects with the user account while a and b are anonymous, and only other is
        // refused the transfer.
        using var other = StandIn.Connect(StandIn.User, StandIn.Password);
        using var sub = a.CreateSubscription(100);
        var seen = new Seen(sub);
        string n = Sim.Item(7);
        int v = Sim.Base();
        Sim.Write(a, n, v);
        sub.Add(n);
        // No Publish call is made in this test, so deliveries arrive on their own and are awaited
        // by polling.
        Assert.True(seen.Wait(n, v));

        Assert.Equal(new[] { StatusCode.BadUserAccessDenied }, other.TransferSubscriptions(new[] { sub.SubscriptionId }));
        Assert.Equal(new[] { StatusCode.Good, StatusCode.BadSubscriptionIdInvalid },
            b.TransferSubscriptions(new[] { sub.SubscriptionId, 0x0FFFFFF0u }));
        Assert.True(StandIn.WaitFor(() => seen.Count(n, v) == 2));    // the initial value is sent again
        // After the transfer a holds no subscription, so its Publish returns BadNoSubscription.
        Assert.Equal(Sim.BadNoSubscription, a.Publish());
        using var stays = a.CreateSubscription(100);
        a.Disconnect();                                  // ends a's subscriptions, not the transferred one
        // The stays object is still there, but its id is no longer known once a has disconnected.
        Assert.Equal(StatusCode.BadSubscriptionIdInvalid, stays.Republish(1));
        Sim.Write(b, n, v + 1);
        // The same OpcUaSubscription object, and so the same Seen, keeps receiving after its
        // subscription has moved to b.
        Assert.True(seen.Wait(n, v + 1));
    }

    [Fact]
    public void Cancel_HasNothingPendingOnAConnectedSession()
    {
        using var ua = StandIn.Connect();
        // With nothing pending, Cancel returns 0; after disconnecting, it throws instead of
        // returning.
        Assert.Equal(0u, ua.Cancel(42));
        ua.Disconnect();
        Assert.Equal(StatusCode.BadServerNotConnected, Assert.Throws<OpcUaException>(() => ua.Cancel(42)).StatusCode);
    }

    [Fact]
    public void SubscribeEvents_OwnAndSharedSubscription_FilterAndDispose()
    {
        using var ua = StandIn.Connect();
        ua.AutoPublish = false;
        using var shared = ua.CreateSubscription(100);
        // Called without arguments, SubscribeEvents creates its own subscription, while bulk adds
        // its event item to shared and watches the Demo.Bulk node.
        var own = ua.SubscribeEvents();
        var bulk = ua.SubscribeEvents("ns=2;s=Demo.Bulk", shared);
        var got = new List<(string Who, EventArrivedEventArgs E)>();
        own.EventArrived += (_, e) => { lock (got) got.Add(("own", e)); };
        bulk.EventArrived += (_, e) => { lock (got) got.Add(("bulk", e)); };
        var any = new List<OpcUaEventEntry>();
        ua.Events.Any += (_, e) => { if (e.Category == OpcUaEventCategory.ServerEvent) lock (any) any.Add(e); };
        // Counts only the server-event messages delivered to the named handler.
        int Count(string who) { lock (got) return got.Count(g => g.Who == who && g.E.Message == Sim.ServerEvent); }

        Sim.StateChange(ua);
        ua.Publish();
        lock (got)
        {
            var e = got.First(g => g.Who == "own" && g.E.Message == Sim.ServerEvent).E;
            // Severity 200 and source Server come from the event's fields; the same severity shows
            // up as the sev=200 prefix in the Events.Any entry checked below.
            Assert.Equal(((ushort)200, "Server", "i=11446"), (e.Severity, e.SourceName, e.EventType));
            Assert.True(e.Time > DateTime.UtcNow.AddMinutes(-1));
        }
        Assert.Equal(0, Count("bulk"));                  // the server's events are not below Demo.Bulk
        lock (any) Assert.Contains(any, e => e.Source == "Server" && e.Message == "sev=200 " + Sim.ServerEvent);

        // Subscribe points bulk at the node the state-change call targets, selecting only the
        // Message field.
        bulk.Subscribe("i=2253", new EventFilter { SelectClauses = new[] { new SimpleAttributeOperand { BrowsePath = new[] { "Message" } } } });
        ua.Publish();
        // The Publish just above flushes anything pending, so the count differences below come
        // from a single StateChange.
        int ownBefore = Count("own"), bulkBefore = Count("bulk");
        Sim.StateChange(ua);
        ua.Publish();
        Assert.Equal(Count("own") - ownBefore, Count("bulk") - bulkBefore);   // the re-targeted item replaced the old one
        Assert.True(Count("bulk") > bulkBefore);

        int before = Count("own") + Count("bulk");
        // After disposal neither handler receives the next event, while shared, which bulk used,
        // remains.
        own.Dispose();
        bulk.Dispose();
        Sim.StateChange(ua);
        Assert.Equal(StatusCode.Good, ua.Publish());     // the shared subscription is still there
        Assert.Equal(before, Count("own") + Count("bulk"));
    }
}
