using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using Game.Railroad;

namespace Game.Topology
{
	/// <summary>
	/// Routes over two copies of the track graph, one per direction of travel, so a route records
	/// which way the train faces at each node.
	/// </summary>
	public class DistanceMatrix<T, U>
	{
		public class RoutingResult
		{
			public readonly RailroadDirection MajorDirection;
			public readonly RailroadDirection InitialDirection;
			public readonly int Distance;
			public readonly List<T> Route;

			public RoutingResult(RailroadDirection majorDirection, RailroadDirection initialDirection, int distance, List<T> route)
			{
				MajorDirection = majorDirection;
				Distance = distance;
				Route = route;
				InitialDirection = initialDirection;
			}

			public RoutingResult(RailroadDirection initialDirection, int distance, List<T> route)
			{
				InitialDirection = initialDirection;
				Distance = distance;
				Route = route;
			}
		}


		TopologyGraph<T, U> eastgoingTopologyGraph;
		TopologyGraph<T, U> westgoingTopologyGraph;

		// Suitable for commuter or light rail / trams. Trains will be driven backward, but no shunting/shifting required (like in a terminus).
		public void ConstructWithoutReversing(TopologyGraph<T, U> origin)
		{
			// With no reverse factor only the forward edge is created, so a train can never turn
			// around inside the graph.
			Construct(origin, null);
		}

		// Suitable for cargos. Trains need to shunt / shift to reposition their engines on the other side.
		public void ConstructWithoutShunting(TopologyGraph<T, U> origin)
		{
			// Going back over a track costs six times its length here, which makes reversing
			// possible but rarely chosen.
			Construct(origin, REVERSE_LENGTH_FACTOR);
		}

        public void ConstructBidirectional(TopologyGraph<T, U> origin)
		{
			// A factor of one makes reversing cost the same as going forward.
			Construct(origin, 1);
		}

		void Construct(TopologyGraph<T, U> origin, int? reverseLengthFactor)
		{
			var originConnections = new HashSet<TopologyConnection<T, U>>();
			var directionalLayers = new Dictionary<RailroadDirection, Dictionary<TopologyNode<T, U>, TopologyNode<T, U>>>
			{
				[RailroadDirection.East] = new Dictionary<TopologyNode<T, U>, TopologyNode<T, U>>(),
				[RailroadDirection.West]= new Dictionary<TopologyNode<T, U>, TopologyNode<T, U>>(),
			};

			// Create the two parallel direction / weighted subgraph directed to a direction. This serves two goals:
			// * identifying the route destination direction depending on the destination path (first node)
			// * have a weightless graph where shunting is factored in
			foreach(var node in origin.Nodes)
			{
				directionalLayers[RailroadDirection.East][node] = new TopologyNode<T, U>(node.Value);
				directionalLayers[RailroadDirection.West][node] = new TopologyNode<T, U>(node.Value);
	
				// The set removes duplicates, because each connection is listed by the nodes at
				// both of its ends.
				node.Neighbours.Values.ForEach(connection => originConnections.Add(connection));
			};

			// For each connection creates the connection from the subgraph nodes using the both allowed track directions
			foreach(var connection in originConnections)
			{
				var end1 = connection.Ends[0];
				var end1Dir = connection.EndDirections[0];
				var end2 = connection.Ends[1];
				var end2Dir = connection.EndDirections[1];

				// Called once per end so that travel is possible starting from either end of the
				// track.
				CreateConnections(directionalLayers, end1Dir, end1, end2Dir, end2, connection, reverseLengthFactor);
				CreateConnections(directionalLayers, end2Dir, end2, end1Dir, end1, connection, reverseLengthFactor);
			}

            // Save graphs.
            eastgoingTopologyGraph = new TopologyGraph<T, U>(new HashSet<TopologyNode<T, U>>(directionalLayers[RailroadDirection.East].Values));
			westgoingTopologyGraph = new TopologyGraph<T, U>(new HashSet<TopologyNode<T, U>>(directionalLayers[RailroadDirection.West].Values));
		}

		void CreateConnections(
			Dictionary<RailroadDirection, Dictionary<TopologyNode<T, U>, TopologyNode<T, U>>> directionalLayers,
			RailroadDirection dir1, TopologyNode<T, U> end1,
			RailroadDirection dir2, TopologyNode<T, U> end2,
			TopologyConnection<T, U> topologyConnection, int? reverseLengthFactor)
		{
			// Arriving at end1 through dir1 means the train was heading the opposite way, so the
			// edge leaves the opposite layer.
			var node = directionalLayers[dir1.Opposite()][end1];
			var neighbour = directionalLayers[dir2][end2];
			node.Neighbours[neighbour] = new TopologyConnection<T, U>(topologyConnection.Length, new TopologyNode<T, U>[] { node, neighbour }, new RailroadDirection[] { dir1, dir2 }, topologyConnection.Values);
			if (reverseLengthFactor != null)
			{
                // The reverse edge keeps the forward ends and directions, so only its cost tells
                // it apart. For example, a length of 10 with factor 6 costs 60.
                neighbour.Neighbours[node] = new TopologyConnection<T, U>(topologyConnection.Length * (int)reverseLengthFactor, new TopologyNode<T, U>[] { node, neighbour }, new RailroadDirection[] { dir1, dir2 }, topologyConnection.Values);
			}
		}

		// Destination direction is the direction of the node in the result route. The direction can still be inverted when starting in the opposite direction though.
		public RoutingResult FindRoute(T origin, T destination)
		{
			// All four pairs of start and arrival layers are tried, and the cheapest result is
			// kept.
			var eastTowardsEast = SetMajorDirection(FindRoute(eastgoingTopologyGraph.NodesIdx[origin], eastgoingTopologyGraph.NodesIdx[destination]), RailroadDirection.East);
			var eastTowardsWest = SetMajorDirection(FindRoute(eastgoingTopologyGraph.NodesIdx[origin], westgoingTopologyGraph.NodesIdx[destination]), RailroadDirection.East);
			var westTowardsEast = SetMajorDirection(FindRoute(westgoingTopologyGraph.NodesIdx[origin], eastgoingTopologyGraph.NodesIdx[destination]), RailroadDirection.West);
			var westTowardsWest = SetMajorDirection(FindRoute(westgoingTopologyGraph.NodesIdx[origin], westgoingTopologyGraph.NodesIdx[destination]), RailroadDirection.West);

			return ShortestRouting(new List<RoutingResult>() { eastTowardsEast, eastTowardsWest, westTowardsEast, westTowardsWest });
		}

		private static int REVERSE_LENGTH_FACTOR = 6; 

		// Direction to keep is the direction that the train had when its result route validated. It is less desirable to
		// go the other way as the train would have to reassemble around the engine.
		private static RoutingResult SetMajorDirection(RoutingResult routing, RailroadDirection majorDirectionToSet)
		{
			if (routing != null)
				routing = new RoutingResult(majorDirectionToSet, routing.InitialDirection, routing.Distance, routing.Route);
            return routing;
		}

		/// <summary>
		/// Throws when every result is null, that is when no route exists. When distances tie, the
		/// earliest entry in the list wins.
		/// </summary>
		private static RoutingResult ShortestRouting(List<RoutingResult> routingResults)
		{
			int minDistance = routingResults.Where(routing => routing != null).Min(routing => routing.Distance);
			return routingResults.First(routing => routing != null && routing.Distance == minDistance);
		}

		// Destination direction is the direction of the node in the result route. The direction can still be inverted when starting in the opposite direction though
		public RoutingResult FindRoute(T origin, T mandatoryStop, T destination, RailroadDirection? originDirection = null)
		{
			Assert.True(eastgoingTopologyGraph.NodesIdx.ContainsKey(origin), origin.ToString());
			Assert.True(eastgoingTopologyGraph.NodesIdx.ContainsKey(destination), destination.ToString());
			// Without a mandatory stop, the search falls through to the two-point search and
			// originDirection is not used.
			if (mandatoryStop != null)
			{
				Assert.True(eastgoingTopologyGraph.NodesIdx.ContainsKey(mandatoryStop), mandatoryStop.ToString());
				Assert.True(westgoingTopologyGraph.NodesIdx.ContainsKey(mandatoryStop), mandatoryStop.ToString());
			}
			Assert.True(westgoingTopologyGraph.NodesIdx.ContainsKey(origin), origin.ToString());
			Assert.True(westgoingTopologyGraph.NodesIdx.ContainsKey(destination), destination.ToString());
			

			if (mandatoryStop == null)
			{
				return FindRoute(origin, destination);
			}

			var graphs = new TopologyGraph<T, U>[] { eastgoingTopologyGraph, westgoingTopologyGraph};

			List<RoutingResult> routingResults = new List<RoutingResult>();
			for (int initialDirectionIndex = 0; initialDirectionIndex < 2; initialDirectionIndex++)
			{
				// We impose the starting direction
				if (originDirection == null || (int)originDirection == initialDirectionIndex)
				{
					var origins = graphs[initialDirectionIndex].NodesIdx[origin];

					for (int beforeMajorDirection = 0; beforeMajorDirection < 2; beforeMajorDirection++)
					{
						var mandatoryStops = graphs[beforeMajorDirection].NodesIdx[mandatoryStop];
						for (int majorDirection = 0; majorDirection < 2; majorDirection++)
						{
							var destinations = graphs[majorDirection].NodesIdx[destination];

							var firstRoute = FindRoute(origins, mandatoryStops);
							var secondRoute = FindRoute(mandatoryStops, destinations);
							if (firstRoute != null && secondRoute != null)
							{
								// The stop is included in both legs, so it appears twice in the
								// joined route.
								var routingResult = new RoutingResult((RailroadDirection)initialDirectionIndex, firstRoute.InitialDirection, firstRoute.Distance + secondRoute.Distance, firstRoute.Route.Concat(secondRoute.Route).ToList());
								routingResults.Add(routingResult);
							}
						}
					}
				}
			}
			return ShortestRouting(routingResults);
		}

		/// <summary>
		/// Dijkstra's search over one layer. A node can be queued more than once and is expanded
		/// again when dequeued a second time.
		/// </summary>
		public RoutingResult FindRoute(TopologyNode<T, U> origin, TopologyNode<T, U> destination)
		{
			var visited = new HashSet<TopologyNode<T, U>>();
			PriorityQueue<TopologyNode<T, U>> queue = new PriorityQueue<TopologyNode<T, U>>();
			var backTrack = new Dictionary<TopologyNode<T, U>, TopologyNode<T, U>>();
			var bestDistances = new Dictionary<TopologyNode<T, U>, int>();

			queue.Add(origin, 0);

			while(!queue.IsEmpty())
			{
				int distance = queue.PeekPriority();
				var visitedNode = queue.Dequeue();
				// Marked when dequeued, not when queued, so a node reached later by a shorter path
				// still gets its better distance.
				visited.Add(visitedNode); 

				if (visitedNode == destination)
				{
					var route = new List<T>();
					TopologyNode<T, U> previous = null;
					var backwardNode = destination;
					// The origin itself is left out of the route.
					while (backwardNode != origin)
					{
						route.Add(backwardNode.Value);
						previous = backwardNode;
						backwardNode = backTrack[backwardNode];
					}
					route.Reverse();
					// When origin equals destination the route is empty, and the train sets off
					// the way the origin's layer runs.
					if (previous == null)
					{
						return new RoutingResult(westgoingTopologyGraph?.NodesIdx.ContainsValue(origin) == true ? RailroadDirection.West : RailroadDirection.East, distance, route);
					}
					// The starting direction is read from the first edge taken out of the origin.
					return new RoutingResult(origin.Neighbours[previous].OutgoingDirection(origin), distance, route);
				}

				visitedNode.Neighbours.Where(neighbour => !visited.Contains(neighbour.Key)).ToList().ForEach(neighbour =>
				{
					int neighbourDistance = neighbour.Value.Length + distance;
					queue.Add(neighbour.Key, neighbourDistance);
					// Only a strictly shorter distance replaces the back link, so on a tie the
					// first path found is kept.
					if (!backTrack.ContainsKey(neighbour.Key) || neighbourDistance < bestDistances[neighbour.Key])
					{
						backTrack[neighbour.Key] = visitedNode;
						bestDistances[neighbour.Key] = neighbourDistance;
					}
				});
			}
			// Null means the destination cannot be reached in this pair of layers.
			return null;
		}
	}
}
