/*
 * Tests history access on one counter variable. Each test writes its own values and reads only the
 * window around them, so the tests can share the node. Write returns the time before its first
 * write, and Later gives an end one second ahead; together they bound that window. Covered are
 * raw, modified, at-time, processed and event history reads, plus per-value update results and
 * range deletion, with their status codes for unsupported nodes, missing data and bounds.
 */
namespace FenleVo.Tests;

/// <summary>History of ns=2;s=Demo.Counter (written only here), read in each test's own time window.</summary>
public sealed class HistoryTests
{
    private const string Counter = "ns=2;s=Demo.Counter";
    private const StatusCode BadNoData = (StatusCode)0x809B0000, BadEntryExists = (StatusCode)0x809F0000,
        BadNoEntryExists = (StatusCode)0x80A00000, GoodEntryInserted = (StatusCode)0x00A20000,
        GoodEntryReplaced = (StatusCode)0x00A30000, BadBoundNotFound = (StatusCode)0x80D70000;

    /// <summary>Writes the values a few milliseconds apart; returns the time before the first.</summary>
    private static DateTime Write(GarlavexOpcUa ua, params int[] values)
    {
        // from is taken before any write, so every written value's source timestamp is at or after
        // it.
        var from = DateTime.UtcNow;
        foreach (var value in values)
        {
            // The 3 ms pause before each write gives every value a distinct, increasing timestamp,
            // which the ordering checks and interval sizes rely on.
            Thread.Sleep(3);
            using var v = new Variant { Int32 = value };
            Assert.Equal(StatusCode.Good, ua.Write(Counter, v));
        }
        return from;
    }

    /// <summary>
    /// AsInt32 is nullable, so an entry without an integer value appears as null instead of
    /// throwing.
    /// </summary>
    private static int?[] Ints(IEnumerable<DataValue> values) => values.Select(v => v.Value.AsInt32).ToArray();

    /// <summary>
    /// Recomputed on each access as one second past now, so every value just written falls before
    /// this exclusive end.
    /// </summary>
    private static DateTime Later => DateTime.UtcNow.AddSeconds(1);

    [Fact]
    public async Task ReadHistory_ReturnsWrittenValues_ThroughPlainSafeAndStreamForms()
    {
        using var ua = StandIn.Connect();
        var from = Write(ua, 1, 2, 3);
        var to = Later;

        var raw = ua.ReadHistory(Counter, from, to);
        Assert.Equal(new int?[] { 1, 2, 3 }, Ints(raw));
        Assert.True(raw[0].SourceTimestamp < raw[1].SourceTimestamp && raw[1].SourceTimestamp < raw[2].SourceTimestamp);
        // maxValues caps the result and keeps the oldest entries.
        Assert.Equal(new int?[] { 1, 2 }, Ints(ua.ReadHistory(Counter, from, to, maxValues: 2)));
        Assert.Equal(new int?[] { 3, 2, 1 }, Ints(ua.ReadHistory(Counter, to, from)));        // end before start: newest first
        Assert.Empty(ua.ReadHistory(Counter, from, raw[0].SourceTimestamp!.Value));           // the end is excluded

        var (status, safe) = ua.ReadHistorySafe(Counter, from, to);
        Assert.Equal(StatusCode.Good, status);
        Assert.Equal(new int?[] { 1, 2, 3 }, Ints(safe));
        Assert.Equal(StatusCode.BadHistoryOperationUnsupported, ua.ReadHistorySafe("ns=2;s=Demo.Text", from, to).status);
        Assert.Equal(StatusCode.BadNodeIdUnknown, ua.ReadHistorySafe("ns=2;s=Demo.Nope", from, to).status);

        var streamed = new List<DataValue>();
        // With batchSize 2 the test expects exactly the first batch, 1 and 2, not all three
        // values.
        await foreach (var dv in ua.ReadHistoryStreamAsync(Counter, from, to, batchSize: 2)) streamed.Add(dv);
        Assert.Equal(new int?[] { 1, 2 }, Ints(streamed));
    }

    [Fact]
    public void ReadHistoryModified_ReturnsWhatReplaceAndRemoveTookOut()
    {
        using var ua = StandIn.Connect();
        var from = Write(ua, 10, 20, 30);
        var to = Later;
        var raw = ua.ReadHistory(Counter, from, to);
        // Changing the value of the local copy keeps its source timestamp, so Replace targets the
        // existing entry for 10.
        raw[0].Value.Int32 = 11;

        Assert.Equal(new[] { GoodEntryReplaced }, ua.UpdateHistory(Counter, HistoryUpdateType.Replace, new[] { raw[0] }));
        Assert.Equal(new[] { StatusCode.Good }, ua.UpdateHistory(Counter, HistoryUpdateType.Remove, new[] { raw[1] }));

        Assert.Equal(new int?[] { 11, 30 }, Ints(ua.ReadHistory(Counter, from, to)));
        var modified = ua.ReadHistoryModified(Counter, from, to);
        // Modified history holds the prior values at their original timestamps: 10 taken out by
        // Replace and 20 by Remove.
        Assert.Equal(new int?[] { 10, 20 }, Ints(modified));
        Assert.Equal(raw[0].SourceTimestamp, modified[0].SourceTimestamp);

        var bounded = ua.ReadHistoryModified(Counter, from, to, returnBounds: true);
        Assert.Equal(4, bounded.Count);                                   // start bound, the two, end bound
        // With no value at or after the end, the end bound comes back as BadBoundNotFound stamped
        // with the requested end time.
        Assert.Equal((BadBoundNotFound, to), (bounded[3].Status, bounded[3].SourceTimestamp!.Value));
    }

    [Fact]
    public void ReadHistoryAtTime_InterpolatesBetweenValuesAndExtrapolatesThePriorOne()
    {
        using var ua = StandIn.Connect();
        var from = Write(ua, 10, 20);
        var raw = ua.ReadHistory(Counter, from, Later);
        DateTime t1 = raw[0].SourceTimestamp!.Value, t2 = raw[1].SourceTimestamp!.Value;
        // mid is halfway between the two samples, so linear interpolation gives 10 + (20 − 10) / 2
        // = 15.
        var mid = t1 + (t2 - t1) / 2;

        // Both settings of the simple-bounds flag are expected to give the same values, times and
        // statuses here.
        foreach (var simple in new[] { true, false })
        {
            // A time one second after the last sample returns that sample's value, 20, with the
            // uncertain status asserted below.
            var at = ua.ReadHistoryAtTime(Counter, new[] { t1, mid, t2, t2.AddSeconds(1) }, simple);
            Assert.Equal(new int?[] { 10, 15, 20, 20 }, Ints(at));
            Assert.Equal(new[] { t1, mid, t2, t2.AddSeconds(1) }, at.Select(v => v.SourceTimestamp!.Value));
            Assert.Equal(new[] { StatusCode.Good, StatusCode.Good, StatusCode.Good, (StatusCode)0x40A40000 },
                         at.Select(v => v.Status));                        // after the last: UncertainDataSubNormal
        }
        // A time long before any written value yields one entry with BadNoData.
        var none = Assert.Single(ua.ReadHistoryAtTime(Counter, new[] { new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc) }));
        Assert.Equal(BadNoData, none.Status);
    }

    [Fact]
    public void ReadHistoryProcessed_AggregatesEachInterval()
    {
        using var ua = StandIn.Connect();
        var from = Write(ua, 2, 4);
        // The 30 ms gap separates the two pairs, so an interval boundary can fall between them.
        Thread.Sleep(30);
        Write(ua, 10, 20);
        var t = ua.ReadHistory(Counter, from, Later).Select(v => v.SourceTimestamp!.Value).ToArray();
        // intervals [t3 - i, t3) and [t3, t3 + i) hold 2, 4 and 10, 20; a third one is empty
        var i = TimeSpan.FromMilliseconds(Math.Ceiling(Math.Max((t[2] - t[0]).TotalMilliseconds, (t[3] - t[2]).TotalMilliseconds + 1)));
        var start = t[2] - i;
        ua.DeleteHistoryRange(Counter, start, from);   // older values of other tests out of the first interval
        double?[] Agg(string aggregate, int intervals = 2) =>
            ua.ReadHistoryProcessed(Counter, start, start + intervals * i, i, aggregate).Select(v => v.Value.AsDouble).ToArray();

        // Averages: (2 + 4) / 2 = 3 and (10 + 20) / 2 = 15. Range (max − min) and Delta (last −
        // first) both give 2 and 10.
        Assert.Equal(new double?[] { 3, 15 }, Agg(HistoryAggregate.Average));
        Assert.Equal(new double?[] { 2, 10 }, Agg(HistoryAggregate.Minimum));
        Assert.Equal(new double?[] { 4, 20 }, Agg(HistoryAggregate.Maximum));
        Assert.Equal(new double?[] { 2, 10 }, Agg(HistoryAggregate.Range));
        Assert.Equal(new double?[] { 2, 10 }, Agg(HistoryAggregate.Delta));
        // The third interval lies after all the data, so its Count is 0.
        Assert.Equal(new double?[] { 2, 2, 0 }, Agg(HistoryAggregate.Count, 3));
        // Sample deviation of 10 and 20: mean 15, squared deviations 25 + 25 = 50, divided by n −
        // 1 = 1, giving √50; compared to 9 decimal places.
        Assert.Equal(Math.Sqrt(50), Agg(HistoryAggregate.StandardDeviationSample)[1]!.Value, 9);

        var average = ua.ReadHistoryProcessed(Counter, start, start + 3 * i, i, HistoryAggregate.Average);
        // Each processed value is stamped with the start of its interval.
        Assert.Equal(new[] { start, start + i, start + 2 * i }, average.Select(v => v.SourceTimestamp!.Value));
        Assert.Equal(BadNoData, average[2].Status);
        Assert.Equal((StatusCode)0x80D50000, Assert.Throws<OpcUaException>(
            () => ua.ReadHistoryProcessed(Counter, start, start + i, i, "i=2341")).StatusCode); // BadAggregateNotSupported
    }

    [Fact]
    public void ReadHistoryEvents_ReturnsTheEventsBelowTheNodeInTheWindow()
    {
        using var ua = StandIn.Connect();
        var from = DateTime.UtcNow;
        for (var k = 0; k < 2; k++)
        {
            using Variant state = new() { Int32 = 0 }, back = new() { DateTime = DateTime.UtcNow }, secs = new() { UInt32 = 0 },
                reason = new(), restart = new() { Boolean = false };
            reason.SetLocalizedText("en", "history test");
            // Each call passes state 0; the events it produces are found below by the message
            // Server state changed to 0, and two calls put two of them in the window.
            ua.Call("i=2253", "i=12886", state, back, secs, reason, restart);
        }
        var to = Later;

        // Filtering by message keeps only these state-change events; other tests may add the same
        // kind in this window.
        var mine = ua.ReadHistoryEvents("i=2253", from, to).Where(e => e.Message == "Server state changed to 0").ToList();
        Assert.True(mine.Count >= 2);                                      // ours, and any other test's in the window
        Assert.All(mine, e => Assert.Equal(("Server", (ushort)200, "i=11446"), (e.SourceName, e.Severity, e.EventType)));
        Assert.All(mine, e => Assert.InRange(e.Time!.Value, from, to));
        Assert.Equal(mine.OrderBy(e => e.Time), mine);                     // oldest first

        // Events whose source is the server are not returned when the demo object is queried.
        Assert.DoesNotContain(ua.ReadHistoryEvents("ns=2;s=Demo", from, to), e => e.SourceName == "Server");
        Assert.Single(ua.ReadHistoryEvents("i=2253", from, to, maxEvents: 1));
        // The window starts one second in the future, after every event, so it is empty.
        Assert.Empty(ua.ReadHistoryEvents("i=2253", to, to.AddSeconds(1)));
        // The counter has value history but no event history, so an event read on it throws
        // BadHistoryOperationUnsupported.
        Assert.Equal(StatusCode.BadHistoryOperationUnsupported,
                     Assert.Throws<OpcUaException>(() => ua.ReadHistoryEvents(Counter, from, to)).StatusCode);
    }

    [Fact]
    public void UpdateHistory_ReportsPerValueResults_AndDeleteHistoryRangeRemovesRawOrModified()
    {
        using var ua = StandIn.Connect();
        var from = Write(ua, 1, 2, 3);
        var to = Later;
        var raw = ua.ReadHistory(Counter, from, to);

        // raw[1] is removed here, so the following Replace and Remove of it report
        // BadNoEntryExists.
        Assert.Equal(new[] { StatusCode.Good }, ua.UpdateHistory(Counter, HistoryUpdateType.Remove, new[] { raw[1] }));
        Assert.Equal(new[] { BadNoEntryExists }, ua.UpdateHistory(Counter, HistoryUpdateType.Replace, new[] { raw[1] }));
        Assert.Equal(new[] { BadNoEntryExists }, ua.UpdateHistory(Counter, HistoryUpdateType.Remove, new[] { raw[1] }));
        // Results come per value in input order: raw[0] still exists (BadEntryExists) and raw[1]
        // is put back (GoodEntryInserted).
        Assert.Equal(new[] { BadEntryExists, GoodEntryInserted },
                     ua.UpdateHistory(Counter, HistoryUpdateType.Insert, new[] { raw[0], raw[1] }));
        raw[2].Value.Int32 = 33;
        // Update on an existing timestamp replaces the entry and reports GoodEntryReplaced.
        Assert.Equal(new[] { GoodEntryReplaced }, ua.UpdateHistory(Counter, HistoryUpdateType.Update, new[] { raw[2] }));
        Assert.Equal(new int?[] { 1, 2, 33 }, Ints(ua.ReadHistory(Counter, from, to)));

        // The end is exclusive, so deleting up to raw[2]'s time removes 1 and 2 and keeps 33;
        // repeating the delete finds nothing and gives BadNoData.
        Assert.Equal(StatusCode.Good, ua.DeleteHistoryRange(Counter, from, raw[2].SourceTimestamp!.Value));
        Assert.Equal(new int?[] { 33 }, Ints(ua.ReadHistory(Counter, from, to)));
        Assert.Equal(BadNoData, ua.DeleteHistoryRange(Counter, from, raw[2].SourceTimestamp!.Value));
        Assert.Equal(new int?[] { 1, 2, 2, 3 }, Ints(ua.ReadHistoryModified(Counter, from, to)));  // deleted, removed, replaced
        // deleteModifiedToo also clears the modified entries, while the raw value 33 stays.
        Assert.Equal(StatusCode.Good, ua.DeleteHistoryRange(Counter, from, to, deleteModifiedToo: true));
        Assert.Empty(ua.ReadHistoryModified(Counter, from, to));
        Assert.Equal(new int?[] { 33 }, Ints(ua.ReadHistory(Counter, from, to)));
        Assert.Equal(StatusCode.BadHistoryOperationUnsupported, ua.DeleteHistoryRange("ns=2;s=Demo.Text", from, to));
    }
}
