/*
 * Tests address-space navigation against a live connection: browsing with filters and paging,
 * browse-path resolution, node registration, the namespace table, the breadth-first crawler,
 * index-range reads and writes, and endpoint discovery. Each test opens its own connection with
 * StandIn.Connect and asserts exact node ids, names, counts and status codes. Paging tests depend
 * on the server giving ten references per page from the 25-item Bulk node. Discovery uses static
 * OpcUaDiscovery calls and no session.
 */
namespace FenleVo.Tests;

public sealed class BrowseTests
{
    private const string Demo = "ns=2;s=Demo", Bulk = "ns=2;s=Demo.Bulk", Series = "ns=2;s=Demo.Series";

    [Fact]
    public void Browse_ListsChildren_AndFindsThemByName()
    {
        using var ua = StandIn.Connect();
        // BrowseName carries the namespace prefix ("2:Temperature") while DisplayName does not.
        var temperature = ua.Browse(Demo).Single(r => r.BrowseName == "2:Temperature");
        Assert.Equal(("ns=2;s=Demo.Temperature", "Temperature", NodeClass.Variable), (temperature.NodeId, temperature.DisplayName, temperature.NodeClass));
        // The node-class filter leaves Add as the only Method under Demo.
        Assert.Equal(new[] { "ns=2;s=Demo.Add" }, ua.Browse(Demo, NodeClass.Method).Select(r => r.NodeId));

        var demo = ua.Nodes[Demo];
        // The node wrapper's Children and BrowseSafe give the same count for the same node.
        Assert.Equal(demo.Children.Count, ua.BrowseSafe(Demo).references.Count);
        Assert.Equal("ns=2;s=Demo.Temperature", demo["Temperature"]!.NodeId);
        // The name indexer returns null for a missing child instead of throwing.
        Assert.Null(demo["Nope"]);
        // BrowseSafe reports an unknown node as a status with an empty list rather than an
        // exception.
        var (status, none) = ua.BrowseSafe("ns=2;s=Nope");
        Assert.Equal((StatusCode.BadNodeIdUnknown, 0), (status, none.Count));
    }

    [Fact]
    public void BrowseMany_KeepsOrder_AndGivesEmptyListForUnknownNodes()
    {
        using var ua = StandIn.Connect();
        // Results come back in input order, one list per node, and the unknown node in the middle
        // gives an empty list without an exception.
        var lists = ua.BrowseMany(new[] { "ns=3;i=1", "ns=2;s=Nope", "i=84" });
        Assert.Equal(new[] { "ns=3;i=2", "ns=3;i=3" }, lists[0].Select(r => r.NodeId));
        Assert.Empty(lists[1]);
        Assert.Equal(new[] { "Objects", "Types", "Views" }, lists[2].Select(r => r.BrowseName));
    }

    [Fact]
    public void Paging_FollowsAndReleasesContinuationPoints()
    {
        using var ua = StandIn.Connect();
        var first = ua.BrowseWithPaging(Bulk);
        Assert.Equal(10, first.References.Count);
        var second = ua.BrowseNext(first.ContinuationPoint!);
        // The second page begins at Item10, which shows pages of ten references.
        Assert.Equal("2:Item10", second.References[0].BrowseName);
        // Releasing the continuation point returns no references and ends it, so using it again
        // throws.
        Assert.Empty(ua.BrowseNext(second.ContinuationPoint!, release: true).References);
        Assert.Equal((StatusCode)0x804A0000, // BadContinuationPointInvalid
            Assert.Throws<OpcUaException>(() => ua.BrowseNext(second.ContinuationPoint!)).StatusCode);

        var all = ua.BrowseAll(Bulk);
        Assert.Equal(Enumerable.Range(0, 25).Select(i => $"2:Item{i:00}"), all.Select(r => r.BrowseName));
        // maxPages: 2 stops after two pages of ten, i.e. 20 of the 25 items.
        Assert.Equal(20, ua.BrowseAll(Bulk, maxPages: 2).Count);
    }

    [Fact]
    public void BrowseFiltered_AppliesDirectionReferenceTypeClassAndMask()
    {
        using var ua = StandIn.Connect();
        // An inverse browse over the given reference type returns the single parent node.
        var parent = Assert.Single(ua.BrowseFiltered("ns=2;s=Demo.Temperature", direction: BrowseDirection.Inverse, referenceTypeId: "i=35"));
        Assert.Equal((Demo, "2:Demo"), (parent.NodeId, parent.BrowseName));

        const string alarm = "ns=2;s=Demo.HighAlarm";
        Assert.Equal(new[] { "EventId", "Severity", "Retain" },
            ua.BrowseFiltered(alarm, referenceTypeId: "i=46", includeSubtypes: false).Select(r => r.BrowseName));
        Assert.Empty(ua.BrowseFiltered(alarm, referenceTypeId: "i=44", includeSubtypes: false));
        // Without subtypes this reference type finds nothing, and with subtypes it finds ten, so
        // all ten are reached only through subtypes.
        Assert.Equal(10, ua.BrowseFiltered(alarm, referenceTypeId: "i=44").Count);
        Assert.Equal("ShelvingState", Assert.Single(ua.BrowseFiltered(alarm, NodeClass.Object, referenceTypeId: "i=47")).BrowseName);
        Assert.Equal("i=2915", Assert.Single(ua.BrowseFiltered(alarm, referenceTypeId: "i=40")).NodeId);
        // Direction Both returns references in both directions, in the order asserted.
        Assert.Equal(new[] { "ns=3;i=1", "i=63" }, ua.BrowseFiltered("ns=3;i=2", direction: BrowseDirection.Both).Select(r => r.NodeId));

        // A result mask of 0 fills only NodeId, leaving names null and the class Unspecified.
        var bare = ua.BrowseFiltered(Demo, referenceTypeId: "i=40", resultMask: 0).Single();
        Assert.Equal(("i=61", null, null, NodeClass.Unspecified), (bare.NodeId, bare.BrowseName, bare.DisplayName, bare.NodeClass));
    }

    [Fact]
    public void Resolve_And_TranslateBrowsePaths_FollowBrowseNames()
    {
        using var ua = StandIn.Connect();
        Assert.Equal("ns=2;s=Demo.Temperature", ua.Resolve("/Objects/2:Demo/2:Temperature")!.NodeId);
        // A relative path may start at any node id and use browse names without a namespace
        // prefix.
        Assert.Equal("i=2259", ua.Resolve("i=85", "Server/ServerStatus/State")!.NodeId);
        Assert.Equal("ns=2;s=Demo.HighAlarm.ShelvingState.CurrentState", ua.Nodes["ns=2;s=Demo.HighAlarm"].Resolve("ShelvingState/CurrentState")!.NodeId);
        // A wrong namespace prefix in one step makes the whole path resolve to null.
        Assert.Null(ua.Resolve("/Objects/2:Demo/3:Temperature"));

        // Each path gets its own status, so a failed path does not stop the others.
        var results = ua.TranslateBrowsePaths(new[] { (Demo, "2:Bulk/2:Item03"), (Demo, "2:Nope"), ("ns=2;s=Nope", "x") });
        Assert.Equal(("ns=2;s=Demo.Bulk.Item03", StatusCode.Good), (results[0].NodeId, results[0].Status));
        Assert.Equal((null, (StatusCode)0x806F0000), // BadNoMatch
            (results[1].NodeId, results[1].Status));
        Assert.Equal(StatusCode.BadNodeIdUnknown, results[2].Status);
    }

    [Fact]
    public void RegisterNodes_GivesAliasesThatReadUntilUnregistered()
    {
        using var ua = StandIn.Connect();
        var aliases = ua.RegisterNodes(new[] { "ns=2;s=Demo.ReadOnly", "ns=2;s=Nope" });
        // An unknown node gets a null alias while the known one is still registered.
        Assert.Null(aliases[1]);
        using (var dv = ua.Read(aliases[0])) Assert.Equal(42, dv.Value.AsInt32);

        Assert.Equal(StatusCode.Good, ua.UnregisterNodes(new[] { aliases[0] }));
        // After unregistering, the alias reads as an unknown node; ReadSafe returns the status
        // instead of throwing.
        Assert.Equal(StatusCode.BadNodeIdUnknown, ua.ReadSafe(aliases[0]).status);
    }

    [Fact]
    public void Namespaces_And_WellKnownNodes()
    {
        using var ua = StandIn.Connect();
        Assert.Equal(StatusCode.Good, ua.Namespaces.Reload());
        Assert.Equal(new[] { "http://opcfoundation.org/UA/", "urn:fenlevo:standin", "urn:fenlevo:demo", "urn:fenlevo:second" }, ua.Namespaces.ToArray());
        // Indexes follow the namespace table order, and IndexOf returns -1 for a URI not in the
        // table.
        Assert.Equal((4, "urn:fenlevo:demo", 3, -1), (ua.Namespaces.Count, ua.Namespaces[2], ua.Namespaces.IndexOf("urn:fenlevo:second"), ua.Namespaces.IndexOf("urn:none")));

        Assert.Equal(new[] { "Root", "Objects", "Types", "Views", "Server" },
            new[] { ua.Nodes.Root, ua.Nodes.Objects, ua.Nodes.Types, ua.Nodes.Views, ua.Nodes.Server }.Select(n => n.DisplayName));
        // MakeNumeric and MakeString map a namespace URI to its index before building the node id.
        Assert.Equal("Level", ua.Nodes.MakeNumeric("urn:fenlevo:second", 2).DisplayName);
        Assert.Equal("ns=2;s=Demo.Text", ua.Nodes.MakeString("urn:fenlevo:demo", "Demo.Text").NodeId);
        Assert.Equal("i=85", ua.Nodes.MakeNumeric("http://opcfoundation.org/UA/", 85).NodeId);
        // An unknown namespace URI throws GarlavexInvalidArgument instead of producing a node id.
        Assert.Equal(StatusCode.GarlavexInvalidArgument, Assert.Throws<OpcUaException>(() => ua.Nodes.MakeString("urn:none", "x")).StatusCode);
        Assert.Equal("Pump", ua.Browse("ns=3;i=1")[1].ToNode(ua).DisplayName);
    }

    [Fact]
    public async Task Crawler_WalksBreadthFirst_WithinItsLimits()
    {
        using var ua = StandIn.Connect();
        var reports = new List<(int count, string? last)>();
        var result = await new BrowseCrawler(ua, maxDepth: 2, nodeClassFilter: NodeClass.Variable)
            .CrawlAsync("ns=2;s=Demo.HighAlarm", new Progress<(int, string?)>(r => { lock (reports) reports.Add(r); }));
        Assert.Contains(result.AllNodes, n => n.NodeId == "ns=2;s=Demo.HighAlarm.ShelvingState.CurrentState" && n.ParentNodeId == "ns=2;s=Demo.HighAlarm.ShelvingState");
        // ShelvingState is an object and is left out, yet its variable child is found, so the
        // class filter applies to results and not to traversal.
        Assert.DoesNotContain(result.AllNodes, n => n.NodeId == "ns=2;s=Demo.HighAlarm.ShelvingState");
        Assert.All(result.AllNodes, n => Assert.Equal(NodeClass.Variable, n.NodeClass));
        // The last progress report carries the final node count with a null node id.
        Assert.True(StandIn.WaitFor(() => { lock (reports) return reports.Contains((result.AllNodes.Count, null)); }));

        // maxNodes caps the result at five nodes even though Bulk has 25 children.
        Assert.Equal(5, (await new BrowseCrawler(ua, maxNodes: 5).CrawlAsync(Bulk)).AllNodes.Count);
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // A token cancelled before the crawl starts makes CrawlAsync throw
        // OperationCanceledException or a subtype.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new BrowseCrawler(ua).CrawlAsync(Demo, null, cancelled.Token));
    }

    [Fact]
    public void IndexRanges_ReadAndWriteASliceOfAnArray()
    {
        using var ua = StandIn.Connect();
        using (var v = new Variant()) { v.SetInt32Array(Enumerable.Range(0, 10).ToArray()); ua.Write(Series, v); }
        // Span(2, 4) includes both ends, giving three elements.
        using (var slice = ua.ReadRange(Series, NumericRange.Span(2, 4))) Assert.Equal(new[] { 2, 3, 4 }, slice.Value.AsInt32Array);
        // An upper bound past the end is clipped, so "8:20" on ten elements yields 8 and 9.
        using (var tail = ua.ReadRange(Series, NumericRange.Parse("8:20"))) Assert.Equal(new[] { 8, 9 }, tail.Value.AsInt32Array);

        using (var part = new Variant())
        {
            part.SetInt32Array(new[] { 11, 12 });
            Assert.Equal(StatusCode.Good, ua.WriteRange(Series, NumericRange.Span(1, 2), part));
            // A range of three elements with a two-element value is refused with BadTypeMismatch.
            Assert.Equal(StatusCode.BadTypeMismatch, ua.WriteRange(Series, NumericRange.Span(1, 3), part));
        }
        // Only elements 1 and 2 were replaced, giving 0, 11, 12, 3 at the start.
        using (var whole = ua.ReadRange(Series, NumericRange.All)) Assert.Equal(new[] { 0, 11, 12, 3 }, whole.Value.AsInt32Array!.Take(4));

        // An index past the end and a two-dimensional range on a one-dimensional array each throw,
        // with different status codes.
        Assert.Equal(0x80370000u, (uint)Assert.Throws<OpcUaException>(() => ua.ReadRange(Series, NumericRange.Single(10))).StatusCode);
        Assert.Equal(0x80360000u, (uint)Assert.Throws<OpcUaException>(() => ua.ReadRange(Series, NumericRange.Parse("1,2"))).StatusCode);
    }

    [Fact]
    public void Discovery_ListsEndpointsAndServers()
    {
        var endpoints = OpcUaDiscovery.GetEndpoints(StandIn.Endpoint);
        // GetEndpoints needs no session; the server lists three endpoints with these modes in this
        // order, each offering the same two token types.
        Assert.Equal(new[] { MessageSecurityMode.None, MessageSecurityMode.Sign, MessageSecurityMode.SignAndEncrypt }, endpoints.Select(e => e.SecurityMode));
        Assert.All(endpoints, e => Assert.Equal(new[] { UserTokenType.Anonymous, UserTokenType.Username }, e.UserTokens.Select(t => t.TokenType)));
        Assert.EndsWith("#Basic256Sha256", endpoints[2].SecurityPolicyUri);

        var server = Assert.Single(OpcUaDiscovery.FindServers(StandIn.Endpoint));
        Assert.Equal(("FenleVo Stand-in Server", "urn:fenlevo:standin"), (server.ApplicationName, server.ApplicationUri));
        Assert.Contains(StandIn.Endpoint, server.DiscoveryUrls);
        // Discovery at an endpoint with no server behind it throws BadConnectionRejected rather
        // than returning an empty list.
        Assert.Equal(StatusCode.BadConnectionRejected,
            Assert.Throws<OpcUaException>(() => OpcUaDiscovery.GetEndpoints("opc.tcp://127.0.0.1:49999")).StatusCode);
    }
}
