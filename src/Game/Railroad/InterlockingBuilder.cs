/*
 * Builds the candidate routes for an Interlocking from the track graph. Build first floods outward
 * from each given node to collect every reachable node and signal. It then runs a breadth-first
 * search from each signal, starting on its facing side. Each search leaf is an acting signal or a
 * sink, and SearchTreeNode links let the route be read back from that leaf to the origin.
 * FindPaths turns each leaf into a Path from the signal to the connection just before the leaf,
 * and Build adds these to PossiblePaths.
 */
using System.Collections.Generic;
using System.Linq;

namespace Game.Railroad
{
    public class InterlockingBuilder
    {
        /// <summary>
        /// Every signal met during traversal; each one becomes the origin of a search.
        /// </summary>
        private readonly HashSet<Semaphore> origins = new HashSet<Semaphore>();
        /// <summary>
        /// Nodes already reached; the set is kept across Build calls, so a connected network is
        /// traversed only once.
        /// </summary>
        private HashSet<Node> allNodes = new HashSet<Node>();

        /// <summary>
        /// Plain flood fill over GetNeighbours; a node may be queued twice before it is dequeued,
        /// but the sets make the repeats harmless.
        /// </summary>
        private void TraverseOriginNodes(Node buildRoot)
        {
            Queue<Node> todo = new Queue<Node>();
            todo.Enqueue(buildRoot);

            while (todo.Any())
            {
                Node node = todo.Dequeue();
                allNodes.Add(node);

                node.GetNeighbours()
                    .Where(blockNode => !allNodes.Contains(blockNode))
                    .ForEach(blockNode => todo.Enqueue(blockNode));

                if (node is Semaphore semaphore)
                {
                    origins.Add(semaphore);
                }
            }
        }

        private List<Path> FindPaths(Semaphore origin)
        {
            List<Path> result = new List<Path>();

            var tree = BreadthFirstSearch(origin);
            foreach (var leaf in tree)
            {
                // A signal leaf is the next signal of a main route and becomes its NextSemaphore.
                if (leaf.Point is Semaphore)
                {
                    Semaphore semaphore = (Semaphore) leaf.Point;
                    if (semaphore.IsActingFrom(leaf.IncomingConnection))
                    {
                        List<Node> route = new List<Node>();
                        // BackwardRoute gives leaf, connection, point, …, origin; reversing the
                        // list and dropping its last entry removes the leaf itself. Example: leaf
                        // S2 reached over T2, P and T1 from S1 gives S2,T2,P,T1,S1, then
                        // S1,T1,P,T2, with T2 as the destination.
                        leaf.BackwardRoute(route);
                        route.Reverse();
                        route.RemoveAt(route.Count - 1);
                        // The route must start at a signal and end on a connection; otherwise an
                        // exception is thrown.
                        if (!(route.First() is Semaphore) || !(route.Last() is Connection))
                        {
                            throw new System.Exception();
                        }

                        Path path = new Path(
                            route.First() as Semaphore,
                            route.Last() as Connection,
                            route,
                            semaphore
                        );
                        result.Add(path);
                    }
                }
                else if (leaf.Point is Sink)
                {
                    List<Node> route = new List<Node>();
                    leaf.BackwardRoute(route);
                    route.Reverse();
                    route.RemoveAt(route.Count - 1);
                    Path path = new Path(
                        route.First() as Semaphore,
                        route.Last() as Connection,
                        route,
                        null
                    );
                    result.Add(path);
                }
            }

            return result;
        }

        private List<SearchTreeNode> BreadthFirstSearch(Semaphore origin)
        {
            List<SearchTreeNode> result = new List<SearchTreeNode>();

            HashSet<Point> visited = new HashSet<Point>();
            Queue<SearchTreeNode> todo = new Queue<SearchTreeNode>();

            // The search only leaves through the connection on the signal's facing side; without
            // one there are no routes.
            Connection initialConnection = origin.Direction == RailroadDirection.East ? origin.East : origin.West;
            if (initialConnection == null)
            {
                return result;
            }

            Point transition = initialConnection.OppositePoint(origin);
            if (transition != null)
            {
                // The origin is the root tree node and has no incoming connection, so
                // BackwardRoute stops there.
                todo.Enqueue(new SearchTreeNode(transition, initialConnection, new SearchTreeNode(origin, null, null)));
            }

            while (todo.Any())
            {
                SearchTreeNode beingVisited = todo.Dequeue();
                // Points are marked visited when they are dequeued, not when they are queued.
                visited.Add(beingVisited.Point);

                bool add, stop;
                if (beingVisited.Point is Sink)
                {
                    add = true;
                    stop = true;
                }
                else if (beingVisited.Point is Semaphore)
                {
                    Semaphore semaphore = (Semaphore) beingVisited.Point;
                    // A signal becomes a leaf only when it acts for traffic arriving over this
                    // connection; a signal facing away is passed through.
                    add = semaphore.IsActingFrom(beingVisited.IncomingConnection);
                    // A shunting signal is recorded as a leaf, but the search goes on past it, so
                    // routes can end either there or beyond it.
                    stop = add && semaphore.Type != Semaphore.SemaphoreType.Shunting;
                }
                else
                {
                    add = false;
                    stop = false;
                }

                if (add)
                {
                    result.Add(beingVisited);
                }

                if (!stop)
                {
                    // GetDirections gives the onward connections open to a train that arrived by
                    // the incoming connection.
                    beingVisited.Point.GetDirections(beingVisited.IncomingConnection).ForEach(connection =>
                    {
                        if (connection == null)
                        {
                            return;
                        }

                        Point next = connection.OppositePoint(beingVisited.Point);
                        // Points already visited are not queued again, which keeps loops in the
                        // track from being searched repeatedly.
                        if (visited.Contains(next) || next == null)
                        {
                            return;
                        }

                        todo.Enqueue(new SearchTreeNode(next, connection, beingVisited));
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Nodes reached from an earlier start node are skipped, so each connected network is
        /// flooded once.
        /// </summary>
        public void Build(Interlocking interlocking, IEnumerable<Node> nodes)
        {
            foreach (var node in nodes)
            {
                if (!allNodes.Contains(node))
                {
                    TraverseOriginNodes(node);
                }
            }

            // All origins seen so far are searched, including those found in earlier Build calls.
            origins
                .SelectMany(FindPaths)
                .ForEach(path => { interlocking.PossiblePaths.Add(path); });
        }

        /// <summary>
        /// One link in the search tree: a point, the connection it was reached by, and the tree
        /// node before it.
        /// </summary>
        private class SearchTreeNode
        {
            public readonly Point Point;
            public readonly Connection IncomingConnection;
            public readonly SearchTreeNode Previous;

            public SearchTreeNode(Point point, Connection incomingConnection, SearchTreeNode previous)
            {
                if (point == null)
                {
                    throw new System.ArgumentException("point is null");
                }

                Point = point;
                IncomingConnection = incomingConnection;
                Previous = previous;
            }

            /// <summary>
            /// Appends from this node back to the root, with a connection entry between each pair
            /// of points; the root adds only its point.
            /// </summary>
            public void BackwardRoute(List<Node> result)
            {
                result.Add(Point);
                if (IncomingConnection != null)
                {
                    result.Add(IncomingConnection);
                }

                Previous?.BackwardRoute(result);
            }
        }
    }
}
