/*
 * Represents a dead end at one grid point: zero length, no board object, no outgoing directions
 * and no next connection, so any route stops here.
 */
using System.Collections.Generic;
using Game.Board;
using UnityEngine;

namespace Game.Railroad {
	public class TrackEnd : Point {
		public override float Length => 0f;

		private Vector2 gridPoint;
		public override Vector2 GridPoint => this.gridPoint;

		public void InitTrackEnd(Vector2 gridPoint) {
			this.gridPoint = gridPoint;
			SetName(gridPoint.x, gridPoint.y);
		}

		public override HashSet<Connection> GetDirections(Connection from) {
			return new HashSet<Connection>();
		}

		public override Highlightable GetBoardNode() {
			return null;
		}

		public override Connection GetNextInPath(Connection from) {
			return null;
		}

		public override void AddConnection(Connection connection) {
			base.AddConnection(connection);
		}
	}
}
