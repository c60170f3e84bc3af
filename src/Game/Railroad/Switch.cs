/*
 * A zero-length point that joins tracks. Its possible routes are pairs of connected tracks that
 * meet at more than 90 degrees, computed from each track's board angle whenever a connection is
 * added, removed or replaced. One link is the current setting, which GetNextInPath follows;
 * otherwise it falls back to the straightest link containing the incoming track. HandleRunThrough
 * raises a RunThrough event and resets the switch when a train passes against its setting. The
 * ChangeConnection methods cycle through the links only while the switch is free.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Train;
using UnityEngine;

namespace Game.Railroad {
    public class Switch : Point {
        private class AngledTrack {
            public readonly float angle;
            public readonly Track track;

            public AngledTrack(float angle, Track track) {
                this.angle = angle;
                this.track = track;
            }
        }

        /// <summary>
        /// An unordered pair of tracks with the angle between them. Equals treats both orders as
        /// the same link, and the hash multiplies both hashes, so it is order independent too.
        /// </summary>
        private class Link {
            public readonly Track[] LinkedConnections;
            public readonly float Angle;

            public Link(Track connection1, Track connection2, float angle) {
                LinkedConnections = new Track[2];
                LinkedConnections[0] = connection1;
                LinkedConnections[1] = connection2;
                this.Angle = angle;
            }

            public Connection OppositeConnection(Connection from) {
                return LinkedConnections.First(track => track != from);
            }

            protected bool Equals(Link other) {
                if (Equals(LinkedConnections[0], other.LinkedConnections[0]) && Equals(LinkedConnections[1], other.LinkedConnections[1])) {
                    return true;
                }
                return Equals(LinkedConnections[0], other.LinkedConnections[1]) && Equals(LinkedConnections[1], other.LinkedConnections[0]);
            }

            public override bool Equals(object obj) {
                if (obj is null) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != GetType()) return false;
                return Equals((Link) obj);
            }

            public override int GetHashCode() {
                return (LinkedConnections[0] != null ? LinkedConnections[0].GetHashCode() : 1) * (LinkedConnections[1] != null ? LinkedConnections[1].GetHashCode() : 1);
            }
        }

        private List<Link> possibleLinks = new List<Link>();
        private Link linked;
        public BoardSwitch BoardSwitch;

        /// <summary>
        /// Both entries are null while no link is set.
        /// </summary>
        public Connection[] Connected => new Connection[] {linked?.LinkedConnections[0], linked?.LinkedConnections[1]};

        /// <summary>
        /// Trivial with one route, Incomplete with none.
        /// </summary>
        public bool Trivial => possibleLinks.Count == 1;
        public bool Incomplete => !possibleLinks.Any();
        public override Vector2 GridPoint => BoardSwitch.Point;

        public override float Length => 0f;

        protected new void Awake() {
            base.Awake();
        }

        public void InitSwitch(BoardSwitch boardSwitch) {
            BoardSwitch = boardSwitch;
            if (boardSwitch != null) {
                boardSwitch.Switch = this;
            }
        }

        /// <summary>
        /// Every track reachable from from over any possible link, not only the set one.
        /// </summary>
        public override HashSet<Connection> GetDirections(Connection from) {
            return new HashSet<Connection>(
                possibleLinks.Where(link => link.LinkedConnections.Contains(from))
                    .Select(link => link.OppositeConnection(from)));
        }
        
        public override Highlightable GetBoardNode() => BoardSwitch;
        
        public bool HasConnection(Connection connection) => connection != null && Connections.Contains(connection);

        /// <summary>
        /// Expects a current link. The fallback takes, among the links containing from, the one
        /// with the largest angle, which is the straightest route.
        /// </summary>
        public override Connection GetNextInPath(Connection from) {
            if (linked.LinkedConnections[0] == from) {
                return linked.LinkedConnections[1];
            }

            if (linked.LinkedConnections[1] == from) {
                return linked.LinkedConnections[0];
            }

            return possibleLinks.Where(link => link.LinkedConnections.Contains(from)).OrderByDescending(link => link.Angle).FirstOrDefault()?.OppositeConnection(from);
        }

        /// <summary>
        /// The train's first occupied node counts as the track it arrives on. GetNextInPath follows
        /// the set link whenever that track is on it, so a run-through is reported only for arrival
        /// on another track. The switch is then set to the straightest route from that track.
        /// </summary>
        public void HandleRunThrough(Train.Train train) {
            var from = train.OccupiedNodes.First() as Connection;
            var to = GetNextInPath(from);
            if (linked.LinkedConnections[0] == from && linked.LinkedConnections[1] == to) {
                return;
            }

            if (linked.LinkedConnections[1] == from && linked.LinkedConnections[0] == to) {
                return;
            }

            Debug.Log($"Switch {this} run-through!");
            EventManager.TriggerEvent("RunThrough", this);

            SetConnected(from, to);
        }

        public void SetConnected(Connection connection1, Connection connection2) {
            // A missing end leaves the setting unchanged.
            if (connection1 == null || connection2 == null) {
                return;
            }

            // Null when no possible link joins the two tracks. BoardSwitch must already be bound
            // by InitSwitch.
            linked = possibleLinks.SingleOrDefault(l => l.LinkedConnections.Contains(connection1) && l.LinkedConnections.Contains(connection2));
            BoardSwitch.Refresh();
        }

        /// <summary>
        /// Every ordered pair of tracks, including a track with itself, gets the smaller angle
        /// between them. Self pairs score 0 and drop out with all pairs at 90 degrees or less, and
        /// Distinct merges the two orders of a pair. For example, tracks at 0, 180 and 160 give
        /// links 0-180 (180) and 0-160 (160), but not 180-160 (20).
        /// </summary>
        private void UpdateLinks() {
            if (Connections.Count == 1) {
                possibleLinks?.Clear();
                linked = null;
                return;
            }

            var angledTracks = Connections.OfType<Track>().Select(track => new AngledTrack(track.BoardTrack.Angle(GridPoint), track)).OrderBy(angledTrack => angledTrack.angle).ToList();

            possibleLinks = angledTracks.SelectMany(source => angledTracks.Select(destination => new Link(source.track, destination.track, SmallerAngleDifference(source.angle, destination.angle))))
                .Where(link => link.Angle > 90).ToList();
            possibleLinks = possibleLinks.Distinct().ToList();

            // A previous setting survives only if its pair still exists. Otherwise a straight 180
            // degree link is preferred, then the first remaining link.
            if (!possibleLinks.Contains(linked)) {
                linked = null;
            }

            if (linked == null) {
                linked = possibleLinks.FirstOrDefault(link => 180 == link.Angle);
            }

            if (linked == null) {
                linked = possibleLinks.FirstOrDefault();
            }
            
            GetBoardNode()?.Refresh();
        }

        /// <summary>
        /// Smallest turn between two directions in degrees; for example 350 and 10 give 20, not
        /// 340.
        /// </summary>
        private static float SmallerAngleDifference(float a1, float a2) {
            if (a1 > a2) {
                var tmp = a1;
                a1 = a2;
                a2 = tmp;
            }

            var difference = a2 - a1;
            return Math.Min(difference, 360 - difference);
        }

        public override void AddConnection(Connection connection) {
            base.AddConnection(connection);
            UpdateLinks();
        }

        public override void RemoveConnection(Connection connection) {
            base.RemoveConnection(connection);
            UpdateLinks();
        }

        public override void ReplaceConnection(Connection oldConnection, Connection newConnection) {
            base.ReplaceConnection(oldConnection, newConnection);
            UpdateLinks();
        }

        public bool ChangeConnectionForward() {
            // Refused while the switch is allocated. With no link set, IndexOf gives -1, so
            // forward starts at the first link, and the modulo wraps past the last.
            if(AllocationState != State.Free) return false;
            var index = possibleLinks.IndexOf(linked) + 1;
            index %= possibleLinks.Count;
            var link = possibleLinks[index];
            SetConnected(link.LinkedConnections[0], link.LinkedConnections[1]);
            return true;
        }

        public bool ChangeConnectionBackward() {
            if(AllocationState != State.Free) return false;
            // Adding Count keeps the index non-negative before the modulo; for example, index 0 of
            // 3 links becomes 2.
            var index = possibleLinks.IndexOf(linked) - 1 + possibleLinks.Count;
            index %= possibleLinks.Count;
            var link = possibleLinks[index];
            SetConnected(link.LinkedConnections[0], link.LinkedConnections[1]);
            return true;
        }
    }
}
