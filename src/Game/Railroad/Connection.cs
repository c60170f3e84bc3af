/*
 * Base for track pieces that join two points, holding the two endpoints and a speed tier chosen
 * from a fixed km/h list. Neighbour lookups go through EndPoints, and subclasses place endpoints
 * with AddNeighbour and report travel direction with HeadingFrom.
 */
using Game.Board;
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Train;

namespace Game.Railroad
{
	public abstract class Connection : Node
	{
		/// <summary>
		/// Speed tiers in km/h; MaxSpeedIdx indexes this list and UpgradeSpeed steps it up to the
		/// last entry.
		/// </summary>
		public static readonly List<int> Speeds = new List<int>{40, 70, 120, 200};
		public abstract BoardConnection BoardConnection { get; }
		
		public Point[] EndPoints = new Point[2];
		public int MaxSpeedIdx { get; set; } = 0;
		public override float MaxSpeed => MaxSpeedKmph / 3.6f;

		public int MaxSpeedKmph {
			get {
				// While shunting, the tier is capped by the shunting limit.
				if (AllocationState != State.Shunting) {
					return Speeds[MaxSpeedIdx];
				}
				return Math.Min(Speeds[MaxSpeedIdx], Shunting.MaxSpeedKmph);
			}
		}

		public bool Upgradable => MaxSpeedIdx < Speeds.Count - 1;

		public override HashSet<Node> GetNeighbours()
		{
			return new HashSet<Node>(EndPoints.Where(point => point != null));
		}

		public Point GetDirections(Point from)
		{
			if (!EndPoints.Contains(from))
			{
				return null;
			}
			// Returns the other endpoint, which is null if that side has no neighbour yet.
			return EndPoints.Single(point => point != from);
		}


		public Point GetNextInPath(Point from) {
			return GetDirections(from);
		}

		public abstract void AddNeighbour(Point point);

		public abstract RailroadDirection HeadingFrom(Point point);

		public void RemoveNeighbour(Point point) {
			ReplaceNeighbour(point, null);
		}

		public void ReplaceNeighbour(Point oldPoint, Point newPoint) {
			// oldPoint must be an endpoint, because IndexOf gives -1 otherwise and the write
			// throws.
			var index = Array.IndexOf(EndPoints, oldPoint);
			EndPoints[index] = newPoint;
		}

		public static bool EndpointSequenceMatch(Connection c1, Connection c2)
		{
			var intersect = c1.EndPoints.Intersect(c2.EndPoints).FirstOrDefault();
			// True when the two connections chain end to start at their first shared point, in
			// either order.
			return c1.EndPoints[1] == intersect && c2.EndPoints[0] == intersect || c1.EndPoints[0] == intersect && c2.EndPoints[1] == intersect;
		}

		public Point OppositePoint(Point point)
		{
			// If point matches neither endpoint, two elements match and SingleOrDefault throws.
			return EndPoints.SingleOrDefault(endpoint => endpoint != point);
		}

		public bool UpgradeSpeed() {
			if (MaxSpeedIdx == Speeds.Count - 1) {
				return false;
			}
			MaxSpeedIdx++;
			BoardConnection.Refresh();
			return true;
		}

		protected enum Direction
		{ 
			StartToEnd,
			EndToStart
		}
	}
}
