/*
 * Base for every piece of the track layout, carrying allocation state, activity, naming, the
 * trains on it and the board highlight it drives. State changes refresh the board node, and
 * setting Free reports the release to the game's Interlocking so that set routes can be retired.
 * ReceiveTrain and ReleaseTrain keep Trains and the state in step as trains move. SegmentsAhead
 * walks from a connection across points to list the stretches a train covers ahead. Static helpers
 * link and unlink points and connections on both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Train;
using UnityEngine;

namespace Game.Railroad
{
    public abstract class Node : ScriptableObject, IAutomatable
    {
        /// <summary>
        /// Serialized so that the Unity asset keeps the state; reads and writes go through
        /// AllocationState.
        /// </summary>
        [SerializeField] private State allocationState = State.Free;

        /// <summary>
        /// Taken from the current GameController in Awake; stays null when there is none.
        /// </summary>
        private Interlocking interlocking;

        private string nodeName;
        [SerializeField] private bool active;
        /// <summary>
        /// Set by OnDestroy and reported by IsDestroyed.
        /// </summary>
        public bool Destroyed;

        /// <summary>
        /// Raised by one for each train received; saved and restored through SavedNodeReference.
        /// </summary>
        public int UsageCount;

        public abstract float Length { get; }

        public abstract Highlightable GetBoardNode();
        public abstract HashSet<Node> GetNeighbours();

        public virtual float MaxSpeed => 33.333336f;

        public HashSet<Train.Train> Trains { get; private set; }

        /// <summary>
        /// Setting the name also renames the board node when there is one.
        /// </summary>
        public string Name
        {
            get => nodeName;
            private set
            {
                nodeName = value;
                if (GetBoardNode() != null)
                {
                    GetBoardNode().SetName(value);
                }
            }
        }

        /// <summary>
        /// Example: "Node:Track:3" becomes "Track:3".
        /// </summary>
        public string FriendlyName => nodeName.Replace("Node:", "");

        /// <summary>
        /// Activate runs only on a change from inactive to active, and it runs before the field
        /// changes, so it still sees the node as inactive.
        /// </summary>
        public bool Active
        {
            get => active;
            set
            {
                if (value && !active)
                {
                    Activate();
                }

                active = value;
                if (GetBoardNode() != null)
                {
                    GetBoardNode().Refresh();
                }
            }
        }

        protected void Awake()
        {
            if (GameController.Current != null)
            {
                interlocking = GameController.Current.Interlocking;
            }

            // Each node takes the next number from a shared counter, giving names like
            // "Node:Track:7" until SetName replaces them.
            int number = NodeRepository.NodeNum++;
            Name = "Node:" + GetType().Name + ":" + number;
            Trains = new HashSet<Train.Train>();
        }

        public virtual State AllocationState
        {
            get => allocationState;
            set
            {
                // The release goes to the Interlocking first, so a set route can record this node
                // and be dropped once it has been fully released.
                if (value == State.Free)
                {
                    interlocking.DeallocateNode(this);
                }

                allocationState = value;
                if (GetBoardNode() != null)
                {
                    GetBoardNode().Refresh();
                }
            }
        }

        private void OnDestroy()
        {
            Destroyed = true;
        }

        public List<Node> NodesAhead(float offset, float distance, Point towards)
        {
            return SegmentsAhead(offset, distance, towards).Select(segment => segment.Node).ToList();
        }

        public List<Segment> SegmentsAhead(float offset, float distance, Point towards)
        {
            // The walk starts at this node taken as a connection and heads toward the given point.
            Connection connection = this as Connection;
            Point lastPoint = towards;
            if (distance <= 0.0)
            {
                return new List<Segment>();
            }

            List<Segment> segments = new List<Segment>();

            // The offset is skipped first along the walk; the distance is then used up across one
            // or more connections.
            float offsetRemaining = offset;
            float distanceRemaining = distance;
            do
            {
                float connectionRemaining = connection.Length;

                float originalOffset = offsetRemaining;
                // An offset longer than this connection is carried on to the next connection.
                if (offsetRemaining > 0.0)
                {
                    if (connectionRemaining < offsetRemaining)
                    {
                        offsetRemaining -= connectionRemaining;
                    }
                    else
                    {
                        connectionRemaining -= offsetRemaining;
                        offsetRemaining = 0;
                    }
                }

                if (offsetRemaining <= 0)
                {
                    float consuming = Math.Min(distanceRemaining, connectionRemaining);

                    float start, end;
                    // Positions are measured from EndPoints[0], so heading toward it counts back
                    // from the far end. Example: length 10, offset 3 and distance 5 give 2 to 7
                    // toward EndPoints[0], or 3 to 8 otherwise.
                    if (lastPoint == connection.EndPoints[0])
                    {
                        end = connection.Length - originalOffset;
                        start = end - consuming;
                    }
                    else
                    {
                        start = originalOffset;
                        end = start + consuming;
                    }

                    segments.Add(new Segment(connection, start, end));
                    distanceRemaining -= consuming;
                    // A zero-length segment for the point is added between connections while
                    // distance remains.
                    if (lastPoint != null && distanceRemaining > 0)
                    {
                        segments.Add(new Segment(lastPoint, 0.0f, 0.0f));
                    }
                }

                // The walk ends when the point has no next connection or when the distance runs
                // out.
                Connection nextConnection = lastPoint?.GetNextInPath(connection);
                if (nextConnection != null)
                {
                    lastPoint = nextConnection.GetNextInPath(lastPoint);
                }

                connection = nextConnection;
            } while (connection != null && distanceRemaining > 0);

            return segments;
        }

        protected virtual void AfterReceiveTrain(Train.Train train)
        {
            UsageCount++;
        }

        protected virtual void AfterReleaseTrain(Train.Train train)
        {
        }

        protected virtual void Activate()
        {
        }

        public void ReceiveTrain(Train.Train train)
        {
            Trains.Add(train);
            // A node that is Shunting stays Shunting when a train enters; any other node becomes
            // Occupied.
            AllocationState = AllocationState == State.Shunting ? State.Shunting : State.Occupied;
            AfterReceiveTrain(train);
        }

        public void ReleaseTrain(Train.Train train)
        {
            Trains.Remove(train);
            // The node becomes Free only when the last train leaves; otherwise the current state
            // is set again, which still refreshes the board.
            AllocationState = Trains.Any() ? AllocationState : State.Free;
            AfterReleaseTrain(train);
        }

        /// <summary>
        /// Default rule: a train may enter only a free, active node; subclasses may also take the
        /// previous node into account.
        /// </summary>
        public virtual bool CanEnter(Node from)
        {
            return AllocationState == State.Free && Active;
        }

        public void SetName(float x, float y)
        {
            Name = string.Format("Node:{0}:{1}:{2}", GetType().Name, x, y);
        }

        public void SetName(float x, float y, float xx, float yy, int count)
        {
            // Example format: "Node:Track:4:1,2-3,5" for type Track, count 4, and corners 1,2 and
            // 3,5.
            Name = string.Format("Node:{0}:{5}:{1},{2}-{3},{4}", GetType().Name, x, y, xx, yy, count);
        }

        public override string ToString()
        {
            return Name;
        }

        public string GetAutomationName()
        {
            return FriendlyName;
        }

        public void AutomationHighlight()
        {
            if (GetBoardNode() != null)
            {
                GetBoardNode().HighlightForRoute();
            }
        }

        public void AutomationDeselect()
        {
            if (GetBoardNode() != null)
            {
                GetBoardNode().Deselect();
            }
        }

        public bool IsDestroyed()
        {
            return Destroyed;
        }

        public enum State
        {
            Free, Allocated, Occupied, Shunting
        }

        /// <summary>
        /// A stretch of a node between two positions; points appear with both start and end at
        /// zero.
        /// </summary>
        public class Segment
        {
            public readonly Node Node;
            public readonly float Start;
            public readonly float End;

            public float Length => End - Start;

            public Segment(Node node, float start, float end)
            {
                if (node == null)
                {
                    throw new ArgumentNullException(nameof(node));
                }

                Node = node;
                Start = start;
                End = end;
            }
        }

        /// <summary>
        /// Links both sides; a null on either side makes the call do nothing.
        /// </summary>
        public static void Connect(Point point, Connection connection)
        {
            if (point == null || connection == null)
            {
                return;
            }

            point.AddConnection(connection);
            connection.AddNeighbour(point);
        }

        public static void Disconnect(Point point, Connection connection)
        {
            if (point == null || connection == null)
            {
                return;
            }

            point.RemoveConnection(connection);
            connection.RemoveNeighbour(point);
        }

        /// <summary>
        /// Checks both track ends and destroys each TrackEnd that sits at the given grid position,
        /// clearing its slot.
        /// </summary>
        public static void RemoveTrackEnd(Track track, Vector2 at)
        {
            for (int i = 0; i < 2; i++)
            {
                if (track.EndPoints[i] is TrackEnd && track.EndPoints[i].GridPoint == at)
                {
                    Destroy(track.EndPoints[i]);
                    track.EndPoints[i] = null;
                }
            }
        }

        /// <summary>
        /// Compares names rather than references, so nodes rebuilt under the same name match.
        /// </summary>
        public bool EqualsByName(Node other)
        {
            return string.Equals(nodeName, other.nodeName);
        }
    }
}
