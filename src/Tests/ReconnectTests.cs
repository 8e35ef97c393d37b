/*
 * Restarts the shared server while a session is live and checks recovery. The first test sees
 * keep-alives carrying server time, a keepalive communication error during the outage, and
 * keep-alives resuming afterwards. The second checks that one reconnect restores every
 * subscription and event item. A subscription whose lifetime ran out gets a new id and keeps its
 * deadband, and no data change or event arrives twice.
 */
namespace FenleVo.Tests;

/// <summary>Tests that restart the shared simulated server run alone.</summary>
[CollectionDefinition("Server restarts", DisableParallelization = true)]
public sealed class ServerRestarts { }

/// <summary>
/// DisableParallelization on this collection makes these tests run apart from all other test
/// collections.
/// </summary>
[Collection("Server restarts")]
public sealed class ReconnectTests
{
    [Fact]
    public void KeepAlive_ReportsServerTime_AndACommunicationErrorWhileTheServerIsDown()
    {
        using var ua = StandIn.Connect();
        int alive = 0;
        var errors = new List<CommunicationErrorEventArgs>();
        // Only Good keep-alives with a recent server time count, so failed or stale ones never
        // advance alive.
        ua.Events.KeepAlive += (_, e) => { if (e.ServerStatus == StatusCode.Good && e.ServerTimeUtc > DateTime.UtcNow.AddMinutes(-1)) Interlocked.Increment(ref alive); };
        ua.Events.CommunicationError += (_, e) => { lock (errors) errors.Add(e); };
        ua.KeepAliveIntervalMs = 200;
        // Two good keep-alives show that the 200 ms interval has taken effect before the restart.
        Assert.True(StandIn.WaitFor(() => alive >= 2));

        Sim.StateChange(ua, restart: true, downMs: 2000);    // the keep-alive read fails before the watch notices
        Assert.True(StandIn.WaitFor(() => { lock (errors) return errors.Count > 0; }));
        lock (errors) Assert.Equal("keepalive", errors[0].Category);
        lock (errors) Assert.NotEqual(StatusCode.Good, errors[0].StatusCode);

        int before = alive;
        Assert.True(StandIn.WaitFor(() => alive > before, 15000));   // the session comes back on its own
    }

    [Fact]
    public void Restart_SessionComesBack_DataAndEventsArriveOnceEach()
    {
        using var ua = StandIn.Connect();
        ua.KeepAliveIntervalMs = 200;                    // keep-alive reads also hit the down time
        using var sub = ua.CreateSubscription(100);
        var seen = new Seen(sub);
        string n = Sim.Item(8), m = Sim.Item(9);
        sub.Add(n);
        using var brief = ua.CreateSubscription(10000);  // lives 300 ms without a session: rebuilt, not transferred,
        // With 100 ms publishing and a lifetimeCount of 3, the lifetime is 3 × 100 = 300 ms,
        // shorter than the 1500 ms outage.
        brief.Modify(100, lifetimeCount: 3, maxKeepAliveCount: 1);   // at the modified interval
        var seenBrief = new Seen(brief);
        // The absolute deadband of 5 lets a change of 1 through silently and reports a change of
        // 10, as checked after the restart.
        brief.Add(m, AttributeId.Value, -1, MonitoringMode.Reporting, 2, true,
            new DataChangeFilter { DeadbandType = DeadbandType.Absolute, DeadbandValue = 5 });
        uint briefId = brief.SubscriptionId;
        using var events = ua.SubscribeEvents();
        using var briefEvents = ua.SubscribeEvents(null, brief);    // its item follows brief's rebuild
        var messages = new List<string>();
        var briefMessages = new List<string>();
        events.EventArrived += (_, e) => { lock (messages) messages.Add(e.Message); };
        briefEvents.EventArrived += (_, e) => { lock (briefMessages) briefMessages.Add(e.Message); };
        int reconnecting = 0, reconnected = 0, restored = 0;
        ua.Events.Reconnecting += (_, _) => Interlocked.Increment(ref reconnecting);
        ua.Events.Reconnected += (_, _) => Interlocked.Increment(ref reconnected);
        ua.Events.SubscriptionRestored += (_, _) => Interlocked.Increment(ref restored);

        Sim.StateChange(ua, restart: true, downMs: 1500);
        Assert.True(StandIn.WaitFor(() => restored == 4, 20000));   // three containers, brief's event item
        Assert.Equal((1, 1, SessionState.Connected), (reconnecting, reconnected, ua.State));
        Assert.NotEqual(briefId, brief.SubscriptionId);

        int v = Sim.Base();
        Sim.Write(ua, n, v);
        Sim.Write(ua, m, v);
        // A plain state change, without a restart, is expected to raise Sim.ServerEvent for both
        // event items.
        Sim.StateChange(ua);
        Assert.True(seen.Wait(n, v) && seenBrief.Wait(m, v));
        Assert.True(StandIn.WaitFor(() => { lock (messages) lock (briefMessages)
            return messages.Contains(Sim.ServerEvent) && briefMessages.Contains(Sim.ServerEvent); }));
        Sim.Write(ua, n, v + 1);                          // delivered after anything queued before it
        Sim.Write(ua, m, v + 1);                          // held back: the rebuilt item keeps its deadband
        Sim.Write(ua, m, v + 10);
        Assert.True(seen.Wait(n, v + 1) && seenBrief.Wait(m, v + 10));
        // v arrives once on each item; v + 1 never arrives on brief because the deadband held it
        // back.
        Assert.Equal((1, 1, 0), (seen.Count(n, v), seenBrief.Count(m, v), seenBrief.Count(m, v + 1)));
        // The server-running message counted once shows that the restart's events are not
        // delivered again after the reconnect.
        lock (messages) Assert.Equal((1, 1), (messages.Count(x => x == Sim.ServerEvent), messages.Count(x => x == "Server running")));
        lock (briefMessages) Assert.Single(briefMessages, Sim.ServerEvent);
    }
}
