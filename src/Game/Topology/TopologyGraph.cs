/*
 * Holds a railroad layout as nodes that reach each other through shared connection objects, each
 * recording a length, optional payload values and the direction a train leaves each end by. Each
 * TopologyNode maps its neighbours to the connections that join them, and TopologyGraph indexes
 * nodes by their value so that callers can find nodes and list neighbours or connection values by
 * value instead of by node object.
 */
#nullable enable
namespace Game.Topology
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using JetBrains.Annotations;
    using Railroad;

    public class TopologyNode<T, U>
    {
        public T Value;
        /// <summary>
        /// Neighbour lookups go by reference, because TopologyNode does not override Equals or
        /// GetHashCode.
        /// </summary>
        public Dictionary<TopologyNode<T, U>, TopologyConnection<T, U>> Neighbours = new();

        public TopologyNode([NotNull] T value)
        {
            // A null value is refused because TopologyGraph uses each node's value as a dictionary
            // key.
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            this.Value = value;
        }

        public void AddConnection(TopologyNode<T, U> otherNode, RailroadDirection outgoingDirectionFromThisNode,
            RailroadDirection outgoingDirectionFromOtherNode, int length, List<U>? connectionValues = null)
        {
            // Ends[0] is this node, and EndDirections holds the opposite of each given outgoing
            // direction; OutgoingDirection applies Opposite again when reading it back.
            var connection = new TopologyConnection<T, U>(length, new TopologyNode<T, U>[] { this, otherNode },
                new[] { outgoingDirectionFromThisNode.Opposite(), outgoingDirectionFromOtherNode.Opposite() },
                connectionValues);
            // Both nodes hold the same connection object, and connecting the same pair again
            // replaces the earlier connection on both sides.
            this.Neighbours[otherNode] = connection;
            otherNode.Neighbours[this] = connection;
        }

        public override string ToString()
        {
            return "TopologyNode<T>-" + this.Value;
        }
    }

    public class TopologyConnection<T, U>
    {
        public readonly TopologyNode<T, U>[] Ends;
        public readonly RailroadDirection[] EndDirections;

        public readonly List<U> Values;
        public readonly int Length;

        public TopologyConnection(int length, TopologyNode<T, U>[] ends, RailroadDirection[] endDirections,
            List<U>? connectionValues = null)
        {
            // The given list's items are copied in, so later changes to the caller's list do not
            // reach this connection.
            this.Values = new();
            this.Ends = ends;
            this.EndDirections = endDirections;
            if (connectionValues != null)
            {
                this.Values.AddRange(connectionValues);
            }

            this.Length = length;
        }

        /// <summary>
        /// Matches the node against the ends by reference; a node that is neither end throws, and
        /// for a link from a node to itself the first branch always matches.
        /// </summary>
        public RailroadDirection OutgoingDirection(TopologyNode<T, U> end)
        {
            if (end == this.Ends[0])
            {
                return this.EndDirections[0].Opposite();
            }

            if (end == this.Ends[1])
            {
                return this.EndDirections[1].Opposite();
            }

            throw new ArgumentException("Not one of ends of this connection: " + end);
        }
    }

    public class TopologyGraph<T, U>
    {
        public Dictionary<T, TopologyNode<T, U>> NodesIdx { get; private set; }

        public HashSet<TopologyNode<T, U>> Nodes
        {
            // A new set is built on every read, so adding to it or removing from it leaves the
            // graph unchanged.
            get => new(this.NodesIdx.Values);
        }

        public TopologyGraph(HashSet<TopologyNode<T, U>>? nodes = null)
        {
            if (nodes == null)
            {
                nodes = new HashSet<TopologyNode<T, U>>();
            }

            // Nodes are keyed by their Value, so two nodes with equal values make ToDictionary
            // throw ArgumentException.
            this.NodesIdx = nodes.ToDictionary(node => node.Value, node => node);
        }

        public TopologyNode<T, U> CreateNodeIfAbsent(T value)
        {
            if (!this.NodesIdx.ContainsKey(value))
            {
                // A node created here has no connections until AddConnection is called on it.
                this.NodesIdx[value] = new TopologyNode<T, U>(value);
            }

            return this.NodesIdx[value];
        }

        public IEnumerable<T> Neighbours(T node)
        {
            if (!this.NodesIdx.ContainsKey(node))
            {
                return Enumerable.Empty<T>();
            }

            // An unknown value gives an empty sequence instead of throwing; the Select is lazy
            // over the node's live neighbour keys.
            return this.NodesIdx[node].Neighbours.Keys.Select(n => n.Value);
        }

        public IEnumerable<U> NeighboursConnectionValues(T node)
        {
            if (!this.NodesIdx.ContainsKey(node))
            {
                return Enumerable.Empty<U>();
            }

            // A connection's values come once for each neighbour entry that holds it, and the
            // result is copied into a list.
            return this.NodesIdx[node].Neighbours.Values.SelectMany(connection => connection.Values).ToList();
        }
    }
}
