/*
 * Checks the event hub, the logging hook and the version and status-name helpers. Events pushed to
 * the hub reach both the catch-all and the per-category handlers. Log messages are filtered by a
 * global minimum level. A failed Read throws an exception whose message combines the operation,
 * the node, the hex status and the status name.
 */
namespace FenleVo.Tests;

public sealed class EventsAndInfoTests
{
    [Fact]
    public void EventHub_Push_ReachesAnyAndCategoryEvents_PastAThrowingHandler()
    {
        var hub = new OpcUaEvents();
        var any = new List<OpcUaEventEntry>();
        var removed = new List<OpcUaEventEntry>();
        // The throwing handler is attached first, so the later Any handler receiving both pushes
        // shows that one subscriber's exception does not stop delivery to the rest.
        hub.Any += (_, _) => throw new InvalidOperationException("bad subscriber");
        hub.Any += (_, e) => any.Add(e);
        hub.NodeRemoved += (_, e) => removed.Add(e);

        hub.Push(OpcUaEventCategory.NodeRemoved, OpcUaEventSeverity.Warn, "src", "gone", "ns=2;s=X", 7, 9, StatusCode.BadNodeIdUnknown);
        // Null source and message are passed on purpose; the last assert expects both back as
        // empty strings, with the status defaulting to Good when none is given.
        hub.Push(OpcUaEventCategory.Info, OpcUaEventSeverity.Info, null!, null!);

        Assert.Equal(2, any.Count);
        var entry = Assert.Single(removed);
        Assert.Equal(("ns=2;s=X", 7u, 9u, StatusCode.BadNodeIdUnknown), (entry.NodeId, entry.SubscriptionId, entry.MonitoredItemId, entry.StatusCode));
        Assert.Equal(("", "", StatusCode.Good), (any[1].Source, any[1].Message, any[1].StatusCode));
    }

    [Fact]
    public void Logging_DeliversCoreMessagesAtOrAboveTheMinimumLevel()
    {
        var messages = new List<(OpcUaEventSeverity level, string category, string message)>();
        // Every access to messages, here and in the asserts, takes the same lock, so additions
        // from another thread cannot interleave with the reads.
        void OnMessage(OpcUaEventSeverity l, string c, string m) { lock (messages) messages.Add((l, c, m)); }
        Logging.OnMessage += OnMessage;
        try
        {
            Logging.MinimumLevel = OpcUaEventSeverity.Info;
            using (var ua = StandIn.Connect()) { }
            lock (messages) Assert.Contains(messages, m => m.level == OpcUaEventSeverity.Info && m.category == "session" && m.message.Contains("connected"));

            Logging.MinimumLevel = OpcUaEventSeverity.Error;
            lock (messages) messages.Clear();
            // The failed ReadSafe may still log, but at Error level nothing below Error may reach
            // the handler.
            using (var ua = StandIn.Connect()) ua.ReadSafe("ns=2;s=Nope");
            lock (messages) Assert.DoesNotContain(messages, m => m.level < OpcUaEventSeverity.Error);
        }
        finally
        {
            // MinimumLevel and OnMessage are static and shared by every test, so they are restored
            // here even when an assert fails.
            Logging.MinimumLevel = OpcUaEventSeverity.Info;
            Logging.OnMessage -= OnMessage;
        }
    }

    [Fact]
    public void VersionInfo_AndExceptionMessage_NameTheCoreAndStatus()
    {
        using var ua = StandIn.Connect();
        Assert.Equal("0.5.0", VersionInfo.Core);
        Assert.Equal(("0.5.0", "1.05"), (VersionInfo.Sdk, VersionInfo.Spec));
        Assert.Equal("BadNotReadable", VersionInfo.StatusName(StatusCode.BadNotReadable));
        Assert.Equal("BadSecurityPolicyRejected", VersionInfo.StatusName(StatusCode.BadSecurityPolicyRejected));
        var ex = Assert.Throws<OpcUaException>(() => ua.Read("ns=2;s=Nope"));
        Assert.Equal("Read 'ns=2;s=Nope' failed: 0x80340000 BadNodeIdUnknown", ex.Message);
    }
}
