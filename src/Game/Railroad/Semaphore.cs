/*
 * A zero-length track point that signals for one direction. It acts for trains that arrive through
 * the connection not heading in its Direction. PathToNextSemaphore walks from that connection,
 * alternating points and connections, until it reaches a semaphore that acts from the incoming
 * side or a dead end. InitSemaphore binds the board counterpart, which GridPoint and the
 * AllocationState setter use, and a second call after one is bound throws. Adding an AutoBlock
 * connection locks the semaphore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using UnityEngine;

namespace Game.Railroad {
    public class Semaphore : Point {
        public enum SemaphoreType {
            Manual,
            Auto,
            Shunting,
        }

        private RailroadDirection direction;
        public BoardSemaphore BoardSemaphore;
        public SemaphoreType Type;
        public bool IsActing = true;

        public RailroadDirection Direction {
            get => direction;
            set {
                direction = value;
                if (BoardSemaphore != null) BoardSemaphore.UpdateDirection();
            }
        }

        public override float Length => 0f;

        /// <summary>
        /// Gives the first connection whose heading, seen from here, differs from Direction. It is
        /// null when no connection qualifies.
        /// </summary>
        public Connection ActingFrom => Connections.FirstOrDefault(connection => connection.HeadingFrom(this) != Direction);

        public override Node.State AllocationState {
            set {
                // Freeing the semaphore re-enables acting; other states leave IsActing unchanged.
                if (value == State.Free) IsActing = true;
                BoardSemaphore.Deselect();
                base.AllocationState = value;
            }
        }

        public bool Locked { get; set; }

        public override Vector2 GridPoint => BoardSemaphore.Point;

        public Connection East => Connections.SingleOrDefault(connection => connection.HeadingFrom(this) == RailroadDirection.East);
        public Connection West => Connections.SingleOrDefault(connection => connection.HeadingFrom(this) == RailroadDirection.West);

        public void InitSemaphore(RailroadDirection direction, SemaphoreType type, BoardSemaphore boardSemaphore) {
            if (BoardSemaphore != null) {
                throw new Exception("Sempahore already initialized.");
            }

            Type = type;
            BoardSemaphore = boardSemaphore;
            if (boardSemaphore != null) {
                boardSemaphore.Semaphore = this;
            }
            // Direction is set last, so the setter's board update sees the semaphore already
            // bound.
            Direction = direction;
        }

        public override HashSet<Connection> GetDirections(Connection from) {
            // A single connection makes this a dead end with nothing past it.
            if (Connections.Count == 1) {
                return new HashSet<Connection>();
            }
            
            // Single expects exactly one connection other than from, so with two connections, from
            // must be one of them.
            var theOtherConnection = Connections.Single(connection => connection != from);
            return new HashSet<Connection> {theOtherConnection};
        }
        
        public override Highlightable GetBoardNode() => BoardSemaphore;

        public override Connection GetNextInPath(Connection from) => GetDirections(from).SingleOrDefault();

        public bool IsActingFrom(Connection connection) => connection == ActingFrom;

        /// <summary>
        /// Starts at the acting connection and adds point, outgoing connection, point in turn, for
        /// example this, track A, switch S, track B. The walk stops at a null next point, or at a
        /// semaphore acting from B, which is not added to the path.
        /// </summary>
        public List<Node> PathToNextSemaphore() {
            var currentIncomingConnection = ActingFrom;
            Point currentPoint = this;
            
            var path = new List<Node>();

            do {
                var outgoingConnection = currentPoint.GetNextInPath(currentIncomingConnection);
                path.Add(currentPoint);
                if(outgoingConnection != null) path.Add(outgoingConnection);
                currentPoint = outgoingConnection == null ? null : outgoingConnection.GetNextInPath(currentPoint);
                currentIncomingConnection = outgoingConnection;
            } while (currentPoint != null && !(currentPoint is Semaphore && ((Semaphore) currentPoint).IsActingFrom(currentIncomingConnection)));

            return path;
        }

        public override void AddConnection(Connection connection) {
            if (connection is AutoBlock) {
                Locked = true;
            }
            base.AddConnection(connection);
        }
    }
}
