/*
 * Total turns the demands and supplies into one flow graph: node 0 is the source, each demand and
 * each supply gets a node, and the last node is the sink. Graph.MaxFlow then pushes units along
 * breadth-first paths until no path is left, and the flow it reaches is the result. Negative
 * demands and supplies count as zero.
 */
namespace ChestNetwork.Core.Internal;

/// <summary>
/// Maximum number of whole units a demand/supply bipartite graph can move — the classic
/// <c>source → demand → supply → sink</c> network, solved with breadth-first augmenting paths.
/// </summary>
internal static class MaxAssignment
{
    public static long Total(
        IReadOnlyList<(long Demand, IReadOnlyList<int> Supplies)> demands,
        IReadOnlyList<long> supplies)
    {
        const int source = 0;
        // For example, with 2 demands and 3 supplies, the demands are nodes 1–2, the supplies are
        // nodes 3–5 and the sink is node 6.
        int demandBase = 1;
        int supplyBase = 1 + demands.Count;
        int sink = supplyBase + supplies.Count;

        var graph = new Graph(sink + 1);

        for (int d = 0; d < demands.Count; d++)
        {
            graph.Add(source, demandBase + d, Math.Max(0, demands[d].Demand));
            // Out-of-range supply indices are skipped, and so are repeats within one demand, so a
            // demand never gets two parallel edges to the same supply.
            var reached = new HashSet<int>();
            foreach (int s in demands[d].Supplies)
            {
                if (s < 0 || s >= supplies.Count || !reached.Add(s))
                    continue;
                // The middle edge is left unbounded, so only the demand and supply edges can cap
                // the flow.
                graph.Add(demandBase + d, supplyBase + s, long.MaxValue);
            }
        }

        for (int s = 0; s < supplies.Count; s++)
            graph.Add(supplyBase + s, sink, Math.Max(0, supplies[s]));

        return graph.MaxFlow(source, sink);
    }

    /// <summary>Max-flow over residual edges. Edges are stored in pairs so a forward edge's reverse is index ^ 1.</summary>
    private sealed class Graph
    {
        private readonly List<int>[] _edges;
        private readonly List<int> _to = [];
        private readonly List<long> _capacity = [];

        public Graph(int nodes)
        {
            _edges = new List<int>[nodes];
            for (int i = 0; i < nodes; i++)
                _edges[i] = [];
        }

        public void Add(int from, int to, long capacity)
        {
            _edges[from].Add(_to.Count); _to.Add(to); _capacity.Add(capacity);
            // Each Add writes a forward edge at an even index and its reverse right after it, so
            // index ^ 1 finds the partner. The reverse edge starts with no capacity.
            _edges[to].Add(_to.Count); _to.Add(from); _capacity.Add(0);
        }

        public long MaxFlow(int source, int sink)
        {
            long total = 0;
            int[] previousEdge = new int[_edges.Length];

            while (true)
            {
                // Breadth-first search for a path with residual capacity, recording incoming edges.
                for (int i = 0; i < previousEdge.Length; i++)
                    previousEdge[i] = -1;

                var queue = new Queue<int>();
                queue.Enqueue(source);
                while (queue.Count > 0 && previousEdge[sink] == -1)
                {
                    int node = queue.Dequeue();
                    foreach (int edge in _edges[node])
                    {
                        int next = _to[edge];
                        // Edges with no residual capacity are skipped. Edges back into the source
                        // are skipped too, because its previousEdge stays -1 and it would
                        // otherwise be visited again.
                        if (_capacity[edge] <= 0 || next == source || previousEdge[next] != -1)
                            continue;
                        previousEdge[next] = edge;
                        queue.Enqueue(next);
                    }
                }
                // When the sink cannot be reached, no augmenting path is left and total is the
                // maximum flow.
                if (previousEdge[sink] == -1)
                    return total;

                long bottleneck = long.MaxValue;
                // The loop walks back from the sink. The reverse edge of each node's incoming edge
                // points to the node before it on the path.
                for (int node = sink; node != source; node = _to[previousEdge[node] ^ 1])
                    bottleneck = Math.Min(bottleneck, _capacity[previousEdge[node]]);

                for (int node = sink; node != source; node = _to[previousEdge[node] ^ 1])
                {
                    _capacity[previousEdge[node]] -= bottleneck;
                    // Giving the reverse edge capacity lets a later path undo part of this
                    // assignment and send those units elsewhere.
                    _capacity[previousEdge[node] ^ 1] += bottleneck;
                }
                total += bottleneck;
            }
        }
    }
}
