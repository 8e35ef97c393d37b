/*
 * Covers single and bulk reads, attribute reads through node objects, and writes through every
 * Variant setter with read-back. It also checks how read and write errors come back: as exceptions
 * from Read, as status codes from the Safe forms and from Write, and as classified events on the
 * session's hub. One test shows a read after Disconnect reconnecting and succeeding, and another
 * reads the server status, state and clock.
 */
namespace FenleVo.Tests;

public sealed class ReadWriteTests
{
    [Fact]
    public void Read_ValueAndAttributes_ThroughSessionAndNode()
    {
        using var ua = StandIn.Connect();
        using (var dv = ua.Read("ns=2;s=Demo.ReadOnly"))
        {
            Assert.True(dv.IsGood);
            Assert.Equal(42, dv.Value.AsInt32);
            Assert.NotNull(dv.SourceTimestamp);
        }

        var node = ua.Nodes["ns=2;s=Demo.Setpoint"];
        Assert.Equal("2:Setpoint", node.BrowseName);
        Assert.Equal("Setpoint", node.DisplayName);
        Assert.Equal("Only the user operator may write it", node.Description);
        Assert.Equal(NodeClass.Variable, node.NodeClass);
        Assert.Equal("i=11", node.DataTypeNodeId);
        Assert.True(node.IsReadable && node.IsWritable);
        Assert.False(ua.Nodes["ns=2;s=Demo.ReadOnly"].IsWritable);
        using (var v = node.Value) Assert.Equal(50.0, v.Value.AsDouble);
        // A ValueRank of −1 marks a scalar value.
        using (var rank = node.ReadAttribute(AttributeId.ValueRank)) Assert.Equal(-1, rank.Value.AsInt32);
    }

    [Fact]
    public void Read_Errors_AreClassifiedAndReturnedBySafeForm()
    {
        using var ua = StandIn.Connect();
        var removed = new List<string>();
        // NodeRemoved is expected for both the unknown and the unparsable node id, in that order,
        // and not for the other read errors.
        ua.Events.NodeRemoved += (_, e) => removed.Add(e.Source);

        Assert.Equal(StatusCode.BadNodeIdUnknown, Assert.Throws<OpcUaException>(() => ua.Read("ns=2;s=Nope")).StatusCode);
        Assert.Equal((StatusCode.BadNodeIdInvalid, (DataValue?)null), ua.ReadSafe("not a node id"));
        Assert.Equal(StatusCode.BadNotReadable, ua.ReadSafe("ns=2;s=Demo.WriteOnly").status);
        // i=85 is an Object, as asserted in ReadMany below, so it has no Value attribute and gives
        // BadAttributeIdInvalid.
        Assert.Equal(StatusCode.BadAttributeIdInvalid, ua.ReadSafe("i=85", AttributeId.Value).status);
        Assert.Equal(new[] { "ns=2;s=Nope", "not a node id" }, removed);
    }

    [Fact]
    public void Read_AfterSessionFault_ReconnectsOnceAndSucceeds()
    {
        using var ua = StandIn.Connect();
        var lost = 0;
        ua.Events.SessionLost += (_, _) => lost++;
        ua.Disconnect();

        // Read is expected to reconnect by itself after the Disconnect above and return the value.
        using var dv = ua.Read("ns=2;s=Demo.ReadOnly");

        Assert.Equal(42, dv.Value.AsInt32);
        Assert.Equal(2, lost); // the classified read error, then the retry notice
        Assert.True(ua.IsConnected);
    }

    [Fact]
    public void Write_EveryVariantSetter_ReadsBackTheSameValue()
    {
        using var ua = StandIn.Connect();
        // The written Variant is disposed right after Write; the returned value comes from a fresh
        // read.
        Variant RoundTrip(string node, Action<Variant> set)
        {
            using (var v = new Variant())
            {
                set(v);
                Assert.Equal(StatusCode.Good, ua.Write("ns=2;s=Demo." + node, v));
            }
            return ua.Read("ns=2;s=Demo." + node).Value;
        }

        var when = new DateTime(2026, 5, 4, 3, 2, 1, DateTimeKind.Utc);
        Assert.Equal(true, RoundTrip("Switch", v => v.Boolean = true).Value);
        // The Byte value is compared through ToString, so the test does not depend on the boxed
        // type of Value.
        Assert.Equal("200", RoundTrip("Level", v => v.Byte = 200).ToString());
        Assert.Equal(-7, RoundTrip("Bulk.Item20", v => v.Int16 = -7).Value);
        Assert.Equal(70000, RoundTrip("Bulk.Item21", v => v.UInt32 = 70000).Value);
        Assert.Equal(-5, RoundTrip("Bulk.Item22", v => v.Int64 = -5).Value);
        Assert.Equal("text ü", RoundTrip("Text", v => v.String = "text ü").Value);
        Assert.Equal(when, RoundTrip("Timestamp", v => v.DateTime = when).Value);
        Assert.Equal(new QualifiedName(3, "Pump"), RoundTrip("Name", v => v.SetQualifiedName(QualifiedName.Parse("3:Pump"))).Value);
        Assert.Equal("[de] Etikett", RoundTrip("Label", v => v.SetLocalizedText("de", "Etikett")).ToString());
        Assert.Equal(new[] { false, true }, RoundTrip("Flags", v => v.SetBooleanArray(new[] { false, true })).Value);
        Assert.Equal(new[] { 1, 2 }, RoundTrip("Codes", v => v.SetInt32Array(new[] { 1, 2 })).Value);
        // UInt32 and Int64 arrays written to Codes read back with the same elements through
        // AsInt32Array.
        Assert.Equal(new[] { 3, 4 }, RoundTrip("Codes", v => v.SetUInt32Array(new uint[] { 3, 4 })).AsInt32Array);
        Assert.Equal(new[] { 5, 6 }, RoundTrip("Codes", v => v.SetInt64Array(new long[] { 5, 6 })).AsInt32Array);
        Assert.Equal(new[] { 0.5, 1.5 }, RoundTrip("Array", v => v.SetFloatArray(new[] { 0.5f, 1.5f })).Value);
        // ToString lists the first four elements and then the total count, here 5.
        Assert.Equal("[1, 2, 3, 4, ... (5 项)]", RoundTrip("Array", v => v.SetDoubleArray(new[] { 1.0, 2, 3, 4, 5 })).ToString());
        Assert.Equal(new[] { "x", "y" }, RoundTrip("Words", v => v.SetStringArray(new[] { "x", "y" })).Value);

        using var level = new Variant { Float = 0.75f };
        // Writing the Value attribute through WriteAttribute on a node in another namespace reads
        // back like a plain Write.
        Assert.Equal(StatusCode.Good, ua.Nodes["ns=3;i=2"].WriteAttribute(AttributeId.Value, level));
        using var read = ua.Nodes["ns=3;i=2"].Value;
        Assert.Equal(0.75, read.Value.Value);
    }

    [Fact]
    public void Write_Errors_ComeBackAsStatusAndClassifiedEvents()
    {
        using var ua = StandIn.Connect();
        var categories = new List<OpcUaEventCategory>();
        // Only events with a non-Good status are collected, so the categories below come from the
        // failed writes.
        ua.Events.Any += (_, e) => { if (e.StatusCode != StatusCode.Good) categories.Add(e.Category); };
        using var text = new Variant { String = "not a number" };
        using var number = new Variant { Double = 1 };

        Assert.Equal(StatusCode.BadTypeMismatch, ua.Write("ns=2;s=Demo.Bulk.Item24", text));
        Assert.Equal(StatusCode.BadNotWritable, ua.WriteSafe("ns=2;s=Demo.ReadOnly", number));
        // This session may not write Setpoint and gets access denied; the session opened with the
        // user's credentials below can.
        Assert.Equal(StatusCode.BadUserAccessDenied, ua.Nodes["ns=2;s=Demo.Setpoint"].Write(number));
        // DisplayName is not writable even where Value is.
        Assert.Equal(StatusCode.BadNotWritable, ua.Nodes["ns=2;s=Demo.Setpoint"].WriteAttribute(AttributeId.DisplayName, text));
        Assert.Contains(OpcUaEventCategory.ProtocolError, categories);
        Assert.Contains(OpcUaEventCategory.SecurityError, categories);

        using var op = StandIn.Connect(StandIn.User, StandIn.Password);
        Assert.Equal(StatusCode.Good, op.Nodes["ns=2;s=Demo.Setpoint"].WriteAttribute(AttributeId.Value, number));
    }

    [Fact]
    public void ReadMany_BothForms_KeepOrderAndNullUnreadable()
    {
        using var ua = StandIn.Connect();
        // The unknown node yields null at its own position, and the other results keep the input
        // order.
        var values = ua.ReadMany(new[] { "ns=2;s=Demo.ReadOnly", "ns=2;s=Nope", "i=2259" });
        Assert.Equal(42, values[0].Value.AsInt32);
        Assert.Null(values[1]);
        Assert.Equal(0, values[2].Value.AsInt32);

        var attrs = ua.ReadMany(new[] { ("ns=2;s=Demo.ReadOnly", AttributeId.BrowseName), ("i=85", AttributeId.NodeClass) });
        Assert.Equal(new QualifiedName(2, "ReadOnly"), attrs[0].Value.AsQualifiedName);
        // NodeClass reads back as an Int32 and is compared with the enum's numeric value.
        Assert.Equal((int)NodeClass.Object, attrs[1].Value.AsInt32);
    }

    [Fact]
    public void ServerStatus_ReadsStateBuildAndClock()
    {
        using var ua = StandIn.Connect();
        var status = ua.ReadServerStatus();
        Assert.Equal(ServerState.Running, status.State);
        Assert.Equal("FenleVo Stand-in Server", status.Build!.ProductName);
        Assert.Equal(new DateTime(2026, 12, 1), status.Build.BuildDate);
        Assert.Equal(ServerState.Running, ua.ReadServerState());
        // The server clock is only checked to be within five seconds of the local clock.
        Assert.InRange(ua.ReadCurrentTime(), DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow.AddSeconds(5));
    }
}
