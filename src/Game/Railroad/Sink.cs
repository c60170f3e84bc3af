/*
 * A terminal point with no onward directions, no next connection and no board node. Its large
 * Length gives paths a natural end, and InitSink sets the grid position it reports.
 */
using System.Collections.Generic;
using Game.Board;
using UnityEngine;

namespace Game.Railroad {
    public class Sink : Point {
        private Vector2 gridPoint;

        public override float Length => 10000f; // arbitrary high number to create a natural end to paths

        public override Vector2 GridPoint => gridPoint;

        public void InitSink(Vector2 gridPoint) {
            this.gridPoint = gridPoint;
        }
        
        public override HashSet<Connection> GetDirections(Connection from) {
            return new HashSet<Connection>();
        }

        public override Highlightable GetBoardNode() => null;

        public override Connection GetNextInPath(Connection from) => null;
        
        public override void AddConnection(Connection connection) {
            base.AddConnection(connection);
        }
    }
}
