/*
 * Tests the HighAlarm condition fed by Demo.Temperature through a live connection: writing a
 * temperature above or below the limit raises or clears the alarm. The tests then drive
 * acknowledge, confirm, shelving, enable and disable, comments and condition refresh, and check
 * state texts, Id flags, status codes and received events. Each test begins with Reset, and the
 * tests that leave the alarm active end with it too. Events are gathered through Watch, which
 * keeps only this alarm's messages and two event types used by the refresh test.
 */
using System.Collections.Concurrent;
using System.Text;

namespace FenleVo.Tests;

/// <summary>All tests of the HighAlarm on Demo.Temperature (limit 80); one class so they never overlap.</summary>
public sealed class AlarmTests
{
    const string Alarm = "ns=2;s=Demo.HighAlarm", Shelving = Alarm + ".ShelvingState", Temp = "ns=2;s=Demo.Temperature",
        Message = "Temperature above 80";
    /// <summary>
    /// Status codes the server is expected to return for refused condition and shelving calls,
    /// named so the assertions read plainly.
    /// </summary>
    const StatusCode BadEventIdUnknown = (StatusCode)0x809A0000, BadAlreadyAcked = (StatusCode)0x80CF0000,
        BadAlreadyDisabled = (StatusCode)0x80980000, BadDisabled = (StatusCode)0x80990000, BadAlreadyEnabled = (StatusCode)0x80CC0000,
        BadAlreadyShelved = (StatusCode)0x80D10000, BadNotShelved = (StatusCode)0x80D20000, BadShelvingTime = (StatusCode)0x80D30000,
        BadMethodInvalid = (StatusCode)0x80750000;

    /// <summary>
    /// The write is asserted Good so that a failed setup step fails the test at once rather than in
    /// a later state check.
    /// </summary>
    static void SetTemp(GarlavexOpcUa ua, double d) { using var v = new Variant { Double = d }; Assert.Equal(StatusCode.Good, ua.Write(Temp, v)); }
    static string? Text(GarlavexOpcUa ua, string child) { using var dv = ua.Read(Alarm + "." + child); return dv.Value.AsLocalizedText?.Text; }
    static bool? Flag(GarlavexOpcUa ua, string child) { using var dv = ua.Read(Alarm + "." + child); return dv.Value.AsBoolean; }
    /// <summary>
    /// Combines the state text with its Id flag, e.g. "Active/True" or "Unacknowledged/False".
    /// </summary>
    static string State(GarlavexOpcUa ua, string child) => $"{Text(ua, child)}/{Flag(ua, child + ".Id")}";
    /// <summary>
    /// The EventId is read as a string and turned back into bytes with Latin1, one byte per
    /// character, so a 16-character value gives the 16 bytes asserted below; a null value gives an
    /// empty array.
    /// </summary>
    static byte[] EventId(GarlavexOpcUa ua) { using var dv = ua.Read(Alarm + ".EventId"); return Encoding.Latin1.GetBytes(dv.Value.AsString ?? ""); }

    /// <summary>Collects this alarm's events (other tests raise server events too).</summary>
    static (OpcUaEventSubscription sub, ConcurrentQueue<EventArrivedEventArgs> seen) Watch(GarlavexOpcUa ua, OpcUaSubscription? container = null)
    {
        var seen = new ConcurrentQueue<EventArrivedEventArgs>();
        var sub = ua.SubscribeEvents(null, container);
        // Only events whose message starts with the alarm message or whose type is one of the two
        // listed types are queued, because other tests raise server events too.
        sub.EventArrived += (_, e) => { if (e.Message.StartsWith(Message) || e.EventType is "i=2787" or "i=2788") seen.Enqueue(e); };
        return (sub, seen);
    }

    /// <summary>
    /// Polls through StandIn.WaitFor until an event with exactly this message has arrived.
    /// </summary>
    static bool Saw(ConcurrentQueue<EventArrivedEventArgs> seen, string message) => StandIn.WaitFor(() => seen.Any(e => e.Message == message));

    /// <summary>Brings the alarm back to enabled, unshelved, normal, acknowledged and confirmed.</summary>
    static void Reset(GarlavexOpcUa ua)
    {
        // Enable comes first, since a disabled condition refuses other calls (see BadDisabled
        // below). Acknowledge and Confirm each read a fresh EventId because acknowledging creates
        // a new event.
        ua.EnableCondition(Alarm);
        ua.Unshelve(Shelving);
        SetTemp(ua, 20);
        ua.Acknowledge(Alarm, EventId(ua));
        ua.Confirm(Alarm, EventId(ua));
        // Retain false and Unshelved confirm that the reset left nothing pending.
        Assert.Equal((false, "Unshelved"), (Flag(ua, "Retain"), Text(ua, "ShelvingState.CurrentState")));
    }

    [Fact]
    public void Alarm_RaisedByWrite_Acknowledged_Shelved_Unshelved()
    {
        using var ua = StandIn.Connect();
        Reset(ua);
        var (sub, seen) = Watch(ua);
        // Disposing through this using ends the event subscription when the test finishes.
        using var _ = sub;

        SetTemp(ua, 85);
        Assert.True(Saw(seen, Message));
        var raised = seen.First(e => e.Message == Message);
        Assert.Equal((700, "Temperature", "i=2915"), (raised.Severity, raised.SourceName, raised.EventType));
        Assert.Equal(("Active/True", "Unacknowledged/False", "Unconfirmed/False", true),
            (State(ua, "ActiveState"), State(ua, "AckedState"), State(ua, "ConfirmedState"), Flag(ua, "Retain")));
        Assert.Equal(Message, Text(ua, "Message"));

        var id = EventId(ua);
        Assert.Equal(16, id.Length);
        // An EventId that does not match the current event is refused with BadEventIdUnknown.
        Assert.Equal(BadEventIdUnknown, ua.Acknowledge(Alarm, new byte[16], "seen"));
        // A valid EventId sent to a node that is not a condition gives BadMethodInvalid.
        Assert.Equal(BadMethodInvalid, ua.Acknowledge("ns=2;s=Demo.File", id, "seen"));
        Assert.Equal(StatusCode.Good, ua.Acknowledge(Alarm, id, "seen"));
        Assert.Equal(("Acknowledged/True", "seen"), (State(ua, "AckedState"), Text(ua, "Comment")));
        Assert.True(Saw(seen, Message + " (acknowledged)"));
        Assert.Equal(BadEventIdUnknown, ua.Confirm(Alarm, id));          // the acknowledgement made a new event
        Assert.Equal(BadAlreadyAcked, ua.Acknowledge(Alarm, EventId(ua)));

        Assert.Equal(StatusCode.Good, ua.OneShotShelve(Shelving));
        Assert.Equal("OneShotShelved", Text(ua, "ShelvingState.CurrentState"));
        Assert.Equal(BadAlreadyShelved, ua.OneShotShelve(Shelving));
        Assert.Equal(BadMethodInvalid, ua.OneShotShelve(Alarm));
        SetTemp(ua, 20);                                                   // back to normal: ends the one-shot shelving
        Assert.Equal(("Inactive/False", "Unshelved"), (State(ua, "ActiveState"), Text(ua, "ShelvingState.CurrentState")));

        Assert.Equal(StatusCode.Good, ua.OneShotShelve(Shelving));
        Assert.Equal(StatusCode.Good, ua.Unshelve(Shelving));
        Assert.Equal("Unshelved", Text(ua, "ShelvingState.CurrentState"));
        Assert.Equal(BadNotShelved, ua.Unshelve(Shelving));

        Assert.Equal(StatusCode.Good, ua.Confirm(Alarm, EventId(ua), "done"));
        Assert.Equal(("Confirmed/True", false), (State(ua, "ConfirmedState"), Flag(ua, "Retain")));
        Assert.True(Saw(seen, Message + " (confirmed)"));
        Assert.DoesNotContain(seen, e => e.Message == Message + " (returned to normal)");   // it was shelved then
    }

    [Fact]
    public void Disable_Enable_AddComment_TimedShelve()
    {
        using var ua = StandIn.Connect();
        Reset(ua);

        Assert.Equal(StatusCode.Good, ua.DisableCondition(Alarm));
        Assert.Equal(BadAlreadyDisabled, ua.DisableCondition(Alarm));
        Assert.Equal("Disabled/False", State(ua, "EnabledState"));
        // While disabled, the alarm stays inactive even at 90; enabling it re-evaluates the
        // temperature, so it becomes Active at once.
        SetTemp(ua, 90);
        Assert.Equal("Inactive/False", State(ua, "ActiveState"));
        Assert.Equal(BadDisabled, ua.AddComment(Alarm, EventId(ua), "ignored"));
        Assert.Equal(StatusCode.Good, ua.EnableCondition(Alarm));
        Assert.Equal(BadAlreadyEnabled, ua.EnableCondition(Alarm));
        Assert.Equal(("Enabled/True", "Active/True"), (State(ua, "EnabledState"), State(ua, "ActiveState")));

        Assert.Equal(StatusCode.Good, ua.AddComment(Alarm, EventId(ua), "checking the sensor"));
        Assert.Equal("checking the sensor", Text(ua, "Comment"));

        // A shelving time of 0 is refused; with 400 the UnshelveTime counts down from at most 400
        // and returns to 0 after the automatic unshelve.
        Assert.Equal(BadShelvingTime, ua.TimedShelve(Shelving, 0));
        Assert.Equal(StatusCode.Good, ua.TimedShelve(Shelving, 400));
        Assert.Equal(BadAlreadyShelved, ua.TimedShelve(Shelving, 400));
        Assert.Equal("TimedShelved", Text(ua, "ShelvingState.CurrentState"));
        using (var dv = ua.Read(Shelving + ".UnshelveTime")) Assert.InRange(dv.Value.AsDouble ?? 0, 1, 400);
        Assert.True(StandIn.WaitFor(() => Text(ua, "ShelvingState.CurrentState") == "Unshelved"));
        using (var dv = ua.Read(Shelving + ".UnshelveTime")) Assert.Equal(0, dv.Value.AsDouble);
        // The temperature is still 90 here, so Reset brings the alarm back to normal for the other
        // tests.
        Reset(ua);
    }

    [Fact]
    public void ConditionRefresh_SendsRetainedConditionsToThatSubscriptionOnly()
    {
        using var ua = StandIn.Connect();
        Reset(ua);
        // The alarm is made active before the subscriptions exist, so it is retained and can only
        // reach them through a refresh.
        SetTemp(ua, 95);
        using var container = ua.CreateSubscription(100);
        var (sub, seen) = Watch(ua, container);
        var (other, otherSeen) = Watch(ua);
        using var _ = sub;
        using var __ = other;
        var mi = sub.MonitoredItemId;

        // The refresh on the container subscription gives exactly three events in this order, with
        // the alarm's own event in the middle.
        Assert.Equal(StatusCode.Good, ua.ConditionRefresh(container.SubscriptionId));
        Assert.True(StandIn.WaitFor(() => seen.Count(e => e.EventType == "i=2788") == 1));
        Assert.Equal(new[] { "i=2787", "i=2915", "i=2788" }, seen.Select(e => e.EventType));
        Assert.Equal(Message, seen.ElementAt(1).Message);

        // ConditionRefresh2 targets one monitored item and adds a second closing event; a
        // monitored item id that does not exist is refused.
        Assert.Equal(StatusCode.Good, ua.ConditionRefresh2(container.SubscriptionId, mi));
        Assert.True(StandIn.WaitFor(() => seen.Count(e => e.EventType == "i=2788") == 2));
        Assert.Equal(StatusCode.BadMonitoredItemIdInvalid, ua.ConditionRefresh2(container.SubscriptionId, mi + 100));
        // An unknown subscription id is refused with BadSubscriptionIdInvalid.
        Assert.Equal(StatusCode.BadSubscriptionIdInvalid, ua.ConditionRefresh(0x0FFFFFF0));

        SetTemp(ua, 20);
        Assert.True(Saw(otherSeen, Message + " (returned to normal)"));
        // The other subscription receives the normal alarm event but none of the events the
        // refresh produced, so the refresh reached only the subscription it named.
        Assert.DoesNotContain(otherSeen, e => e.EventType is "i=2787" or "i=2788");
        Reset(ua);
    }
}
