/*
 * Walks an OPC UA address space breadth-first from one root on a worker thread, browsing each
 * queued node through the session's BrowseSafe and recording every newly seen child that passes
 * the node-class filter. A single visited set, shared by recorded and filtered-out nodes, keeps
 * each node id browsed at most once. The depth and node limits set in the constructor bound the
 * walk. The result pairs a flat node list with a parent-to-children map, and progress goes out
 * every hundred recorded nodes plus once at the end.
 */
namespace FenleVo;

/// <summary>
/// 自研 BFS browse crawler — 只用裸 Browse,不依赖 server 端的高级能力。
///
/// <para>场景:OPC UA 客户端要构建 UI tree 视图时,在一个 Task 内顺序 BFS 遍历地址空间,可 cancel。</para>
///
/// <para>任意合规 OPC UA Server 都可用。</para>
///
/// 使用:
/// <code>
/// var crawler = new BrowseCrawler(session, maxDepth: 10, maxNodes: 10000);
/// var result = await crawler.CrawlAsync("i=85", progress: null, cancellationToken: default);
/// foreach (var node in result.AllNodes) {... }
/// </code>
/// </summary>
public sealed class BrowseCrawler
{
    private readonly GarlavexOpcUa _ua;
    private readonly int _maxDepth;
    private readonly int _maxNodes;
    /// <summary>
    /// Unspecified records every node; any other value records nodes that share a bit with it or
    /// equal it, but filtered-out nodes are still browsed.
    /// </summary>
    private readonly NodeClass _nodeClassFilter;

    /// <summary>构造 crawler。maxDepth / maxNodes 控制 BFS 边界防止节点爆炸。</summary>
    public BrowseCrawler(GarlavexOpcUa ua, int maxDepth = 10, int maxNodes = 100_000, NodeClass nodeClassFilter = NodeClass.Unspecified)
    {
        _ua = ua ?? throw new ArgumentNullException(nameof(ua));
        if (maxDepth <= 0) throw new ArgumentOutOfRangeException(nameof(maxDepth));
        if (maxNodes <= 0) throw new ArgumentOutOfRangeException(nameof(maxNodes));
        _maxDepth = maxDepth;
        _maxNodes = maxNodes;
        _nodeClassFilter = nodeClassFilter;
    }

    /// <summary>
    /// 启动 BFS 抓取 ── 同步顺序执行(包成 Task 是因为 <see cref="GarlavexOpcUa.BrowseSafe"/> 是同步的,
    /// 在 UI 线程会冻 UI;包成 Task 让调用方可决定是否 await 而不阻塞 UI thread)。
    ///
    /// <para>progress: 每 100 个节点报告一次进度,结束时再报告一次。
    /// 回调被 catch 包住 — 用户 progress 绑定出错不破坏 BFS。</para>
    /// </summary>
    public Task<CrawlResult> CrawlAsync(
        string rootNodeId,
        IProgress<(int nodesSoFar, string? lastNodeId)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(rootNodeId)) rootNodeId = "i=85"; // 默认从 Objects FOLDER 起始
        // Because the token is passed to Task.Run, a token already cancelled before start cancels
        // the task without running it. A later cancellation instead ends the loop early and
        // returns the partial result normally.
        return Task.Run(() => CrawlCore(rootNodeId, progress, cancellationToken), cancellationToken);
    }

    private CrawlResult CrawlCore(string rootNodeId, IProgress<(int, string?)>? progress, CancellationToken cancellationToken)
    {
        var start = DateTime.UtcNow;

        var allNodes = new List<CrawlNode>(capacity: 1024);
        var childrenByParent = new Dictionary<string, List<string>>(capacity: 1024, StringComparer.Ordinal);

        var visited = new HashSet<string>(StringComparer.Ordinal);
        // BFS queue: (nodeId, parentNodeId, depth)
        var queue = new Queue<(string nodeId, string? parentId, int depth)>();
        queue.Enqueue((rootNodeId, null, 0));
        // The root is marked visited so that a reference back to it is never recorded, and the
        // root itself is never added to AllNodes.
        visited.Add(rootNodeId);

        int reportEveryN = 0;

        while (queue.Count > 0)
        {
            // Cancellation and the node cap are checked before each browse, so a stop returns
            // whatever was gathered so far rather than throwing.
            if (cancellationToken.IsCancellationRequested) break;
            if (allNodes.Count >= _maxNodes) break;

            var (nid, parentId, depth) = queue.Dequeue();

            // BrowseSafe — 单 node Browse 失败不破 crawl,吞掉继续
            var (status, refs) = _ua.BrowseSafe(nid);
            // A node whose browse fails or returns no list is dropped without a trace, and none of
            // its children are reached.
            if (status != StatusCode.Good || refs is null) continue;

            foreach (var r in refs)
            {
                if (cancellationToken.IsCancellationRequested) break;
                if (string.IsNullOrEmpty(r?.NodeId)) continue;
                if (allNodes.Count >= _maxNodes) break;

                // Add returns false for an id already seen, so a node reachable by several
                // references is recorded once, under the first parent that reached it.
                if (!visited.Add(r.NodeId)) continue;

                // Nodes rejected here are still enqueued below so their children can match; such
                // children then appear in ChildrenByParent under a parent id that is absent from
                // AllNodes.
                if (_nodeClassFilter == NodeClass.Unspecified || (_nodeClassFilter & r.NodeClass) != 0 || _nodeClassFilter == r.NodeClass)
                {
                    allNodes.Add(new CrawlNode(
                        NodeId: r.NodeId!,
                        DisplayName: r.DisplayName,
                        BrowseName: r.BrowseName,
                        NodeClass: r.NodeClass,
                        ParentNodeId: nid));

                    if (!childrenByParent.TryGetValue(nid, out var children))
                    {
                        children = new List<string>(capacity: 8);
                        childrenByParent[nid] = children;
                    }
                    children.Add(r.NodeId!);

                    // 进度回调(只每 100 个发一次,避免 UI 线程被回调淹没)
                    reportEveryN++;
                    // The counter advances only for recorded nodes. With 250 recorded, reports go
                    // out at 100 and 200, then the final report sends 250 with a null last id.
                    if (progress is not null && (reportEveryN % 100) == 0)
                    {
                        try { progress.Report((allNodes.Count, r.NodeId)); }
                        catch { /* 用户 progress 回调出错不破 BFS */ }
                    }
                }

                // The root is depth 0, and a child is browsed only if its depth is below maxDepth.
                // With maxDepth 10, nodes are recorded down to depth 10 but browsed only down to
                // depth 9.
                if (depth + 1 < _maxDepth)
                {
                    queue.Enqueue((r.NodeId!, nid, depth + 1));
                }
            }
        }

        // 末尾再发最终进度快照
        if (progress is not null)
        {
            try { progress.Report((allNodes.Count, null)); }
            catch { }
        }

        // CrawledAt is the UTC start time, and Elapsed also covers the final progress report.
        return new CrawlResult
        {
            AllNodes = allNodes,
            ChildrenByParent = childrenByParent,
            CrawledAt = start,
            Elapsed = DateTime.UtcNow - start,
        };
    }
}

/// <summary>BFS 抓取结果。</summary>
public sealed class CrawlResult
{
    /// <summary>全部抓取到的节点(不含根)。</summary>
    public required List<CrawlNode> AllNodes { get; init; }

    /// <summary>nodeId → 子 nodeId 列表(可直接构造 UI tree model)。</summary>
    public required Dictionary<string, List<string>> ChildrenByParent { get; init; }

    public DateTime CrawledAt { get; init; }
    public TimeSpan Elapsed { get; init; }
}

/// <summary>Crawler 抓取到的单 node 信息。</summary>
public sealed record CrawlNode(
    string NodeId,
    string? DisplayName,
    string? BrowseName,
    NodeClass NodeClass,
    string? ParentNodeId);
