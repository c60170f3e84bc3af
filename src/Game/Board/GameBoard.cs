/*
 * Builds and edits a railroad layout in which each logical node (Track, Semaphore, Switch,
 * AutoBlock) is a ScriptableObject paired with a board object parented under this board and
 * registered in GameController.NodeRepository. Creation follows a fixed order: take the board
 * object, initialise it, create the logical node around it, register it, then refresh the visual.
 * Edits split a track to insert a switch or semaphore, join two tracks back into one, or remove
 * nodes, rewiring through Node.Connect and Node.Disconnect and capping loose track ends with
 * TrackEnd nodes. Grid coordinates become world units through ScalePoint.
 * ConstructStationsTopology turns the character-keyed topology from level data into a graph of
 * Station and AutoBlock objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using UnityEngine;

namespace Game.Board
{
    public class GameBoard : MonoBehaviour
    {
        /// <summary>
        /// Track, semaphore, auto-block and switch visuals come from GetPooledInstance, while
        /// station signs are made with Instantiate.
        /// </summary>
        public BoardTrack TrackPrefab;
        public BoardSemaphore SemaphorePrefab;
        public BoardAutoBlock AutoBlockPrefab;
        public BoardSwitch SwitchPrefab;
        public StationSign StationSignPrefab;
        public LongTrackCircuit longTrackCircuitPrefab;

        /// <summary>
        /// Null until ConstructStationsTopology runs, and replaced on every call to it.
        /// </summary>
        public Game.Topology.TopologyGraph<Station, AutoBlock> StationsTopology { get; private set; }

        /// <summary>
        /// Releases every node's visual and every station sign, then empties the node repository.
        /// </summary>
        public void ClearBoard()
        {
            Debug.Log("Clearing the board!");

            // A node with a board object only has its visual cleared; a node without one is
            // destroyed outright.
            GameController.NodeRepository?.GetNodes().ForEach(
                node =>
                {
                    if (node.GetBoardNode() != null)
                    {
                        node.GetBoardNode().Clear();
                    }
                    else
                    {
                        Destroy(node);
                    }
                }
            );

            // Station signs are created with Instantiate rather than the pool, so they are
            // destroyed here instead of being cleared.
            foreach (Station station in GameController.StationRepository.GetStations())
            {
                if (station.StationSign != null)
                {
                    station.StationSign.Clear();
                    Destroy(station.StationSign.gameObject);
                }
            }

            // Emptied only after both loops, so the loops above still see every node.
            GameController.NodeRepository?.Clear();
        }

        /// <summary>
        /// Only ASCII letters count, so 'q' and 'Q' give true while '7' or 'é' give false.
        /// </summary>
        public static bool IsStationIndication(char nextChar)
        {
            return 'a' <= nextChar && nextChar <= 'z' || 'A' <= nextChar && nextChar <= 'Z';
        }

        public static bool IsStationNumberIndication(char nextChar)
        {
            return '0' <= nextChar && nextChar <= '9';
        }

        /// <summary>
        /// The board track must exist before the Track, because Track.InitTrack takes it; Refresh
        /// runs last, once the track is registered.
        /// </summary>
        public Track CreateTrack(List<Vector2> bendpoints)
        {
            BoardTrack boardTrack = TrackPrefab.GetPooledInstance<BoardTrack>();
            boardTrack.transform.SetParent(transform);
            boardTrack.InitTrack(bendpoints);
            boardTrack.gameObject.isStatic = true;

            Track track = ScriptableObject.CreateInstance<Track>();
            track.InitTrack(boardTrack);
            GameController.NodeRepository.AddNode(track);

            boardTrack.Refresh();

            return track;
        }

        /// <summary>
        /// The cast holds because CreateSwitch returns a Switch, which SplitTrack hands back
        /// unchanged.
        /// </summary>
        public Switch SplitTrackWithSwitch(Vector2 point, BoardTrack boardTrack)
        {
            return (Switch)SplitTrack(point, boardTrack, CreateSwitch);
        }

        public Semaphore SplitTrackWithSemaphore(Vector2 point, BoardTrack boardTrack, Semaphore.SemaphoreType type)
        {
            // A semaphore inserted this way always faces East.
            return (Semaphore)SplitTrack(point, boardTrack, vector => CreateSemaphore(vector, type, RailroadDirection.East));
        }

        /// <summary>
        /// Replaces the track with up to two tracks that meet at a new node placed at point.
        /// Example: grid points (0,0),(2,0),(4,0) split at (3,0) give borderIndex 1, a first piece
        /// (0,0),(2,0),(3,0) and a second piece (3,0),(4,0). Throws ArgumentException when point
        /// lies on no segment.
        /// </summary>
        private Node SplitTrack(Vector2 point, BoardTrack boardTrack, Func<Vector2, Point> createAction)
        {
            int borderIndex = GetTrackPointIndex(boardTrack, point);

            Track track = boardTrack.Track;

            if (borderIndex == -1)
            {
                throw new ArgumentException($"Point [{point}] is not on the trackPoints of the track {track.Name}");
            }

            // The first piece keeps the vertices up to the segment start; the split point is
            // appended unless it already is a vertex.
            List<Vector2> gridPoints = boardTrack.GridTrackPoints.GetRange(0, borderIndex + 1);
            if (!gridPoints.Contains(point))
            {
                gridPoints.Add(point);
            }

            // The second piece takes the remaining vertices and starts at the split point, so both
            // pieces share it.
            List<Vector2> gridPoints2 = boardTrack.GridTrackPoints.GetRange(borderIndex + 1,
                boardTrack.GridTrackPoints.Count - borderIndex - 1);
            if (!gridPoints2.Contains(point))
            {
                gridPoints2.Insert(0, point);
            }

            // A switch pairs this track with one other connection; the partner is remembered here
            // so the pairing can be restored with the new piece once the old track is gone.
            Dictionary<Point, Connection> switchConnections = new Dictionary<Point, Connection>();

            // Every non-null end is detached from the old track before that track leaves the
            // repository.
            Point[] trackEnds = boardTrack.Track.EndPoints;
            trackEnds.Where(trackEnd => trackEnd != null).ForEach(trackEnd =>
            {
                if (trackEnd is Switch switchNode)
                {
                    if (switchNode.Connected[0] == boardTrack.Track)
                    {
                        switchConnections.Add(switchNode, switchNode.Connected[1]);
                    }
                    else if (switchNode.Connected[1] == boardTrack.Track)
                    {
                        switchConnections.Add(switchNode, switchNode.Connected[0]);
                    }
                }

                trackEnd.RemoveConnection(boardTrack.Track);
            });

            // Read before RemoveNode so both pieces inherit the old speed limit.
            int maxSpeedIdx = track.MaxSpeedIdx;
            GameController.NodeRepository.RemoveNode(track);

            Track track1 = null;
            Track track2 = null;

            // A piece with only one point, as when splitting at the very end, yields no track and
            // stays null.
            if (gridPoints.Count > 1)
            {
                track1 = CreateTrack(gridPoints);
                track1.MaxSpeedIdx = maxSpeedIdx;
                track1.Active = true;
            }

            if (gridPoints2.Count > 1)
            {
                track2 = CreateTrack(gridPoints2);
                track2.MaxSpeedIdx = maxSpeedIdx;
                track2.Active = true;
            }

            // Cleared only after CreateTrack has copied the grid points it needs.
            boardTrack.Clear();

            Point node = createAction(point);
            node.Active = true;

            // End 0 of the old track joins the first piece and end 1 the second; the new node
            // joins both.
            Node.Connect(trackEnds[0], track1);
            Node.Connect(node, track1);
            if (trackEnds[0] != null && switchConnections.ContainsKey(trackEnds[0]))
            {
                ((Switch)trackEnds[0]).SetConnected(track1, switchConnections[trackEnds[0]]);
            }

            Node.Connect(trackEnds[1], track2);
            Node.Connect(node, track2);
            if (trackEnds[1] != null && switchConnections.ContainsKey(trackEnds[1]))
            {
                ((Switch)trackEnds[1]).SetConnected(track2, switchConnections[trackEnds[1]]);
            }

            // Refreshed after all connections are made so the visuals reflect the final wiring.
            node.GetBoardNode()?.Refresh();

            if (track1 != null)
            {
                track1.GetBoardNode()?.Refresh();
            }

            if (track2 != null)
            {
                track2.GetBoardNode()?.Refresh();
            }

            return node;
        }

        /// <summary>
        /// Returns the index of the vertex that starts the segment containing point, or -1 when
        /// none does. Point lies on segment previous→actual when the distances through it add up to
        /// the segment length within 0.01. On the first vertex previous is negative infinity, so
        /// the distances are infinite and the test fails. Example: vertices (0,0),(2,0),(4,0) and
        /// point (3,0) give 1+1 = 2 on the second segment, so the result is 1.
        /// </summary>
        public static int GetTrackPointIndex(BoardTrack boardTrack, Vector2 point)
        {
            int border = -1;
            Vector2 previous = Vector2.negativeInfinity;


            boardTrack.GridTrackPoints.ForEach(actual =>
            {
                float actualToPrevDist = Vector2.Distance(previous, actual);
                float pointToBothDist = Vector2.Distance(previous, point) + Vector2.Distance(point, actual);
                if (Math.Abs(actualToPrevDist - pointToBothDist) < 0.01f)
                {
                    border = boardTrack.GridTrackPoints.IndexOf(previous);
                    Debug.LogFormat("Track will be split after point index [{0}], last index [{1}]", border,
                        boardTrack.GridTrackPoints.Count - 1);
                }
                else
                {
                    previous = actual;
                }
            });
            return border;
        }

        /// <summary>
        /// Merges two tracks that meet at point into one new track with the higher of their two
        /// speed indexes.
        /// </summary>
        public Track JoinTracks(BoardTrack boardTrack1, BoardTrack boardTrack2, Vector2 point)
        {
            int maxSpeedIdx = Math.Max(boardTrack1.Track.MaxSpeedIdx, boardTrack2.Track.MaxSpeedIdx);
            List<Vector2> points = new List<Vector2>();

            {
                // The track ends at the joint are dropped first, so the joint does not end up
                // among the outer end points gathered below.
                Node.RemoveTrackEnd(boardTrack1.Track, point);
                Node.RemoveTrackEnd(boardTrack2.Track, point);
                // The first list is reversed unless it ends at the joint, and the second unless it
                // starts there, so the two lists run through the joint in one direction.
                bool flipped1 = point == boardTrack1.GridTrackPoints.Last();
                bool flipped2 = point == boardTrack2.GridTrackPoints.First();
                List<Vector2> points1 = new List<Vector2>(boardTrack1.GridTrackPoints);
                if (!flipped1)
                {
                    points1.Reverse();
                }

                List<Vector2> points2 = new List<Vector2>(boardTrack2.GridTrackPoints);
                if (!flipped2)
                {
                    points2.Reverse();
                }

                points.AddRange(points1);
                points.AddRange(points2);
                // Distinct drops the duplicated joint vertex, along with any other repeated
                // vertex.
                points = points.Distinct().ToList();

                List<Vector2> completeList = new List<Vector2>();

                //remove in-line curves
                if (points.Count > 1)
                {
                    // Drops a vertex that lies on the straight line through its neighbours. It
                    // uses the exact Equals on the normalised directions from the current point to
                    // the two previous ones. Example: (0,0),(1,0),(2,0) gives (-1,0) for both
                    // directions, so (1,0) is removed and (0,0),(2,0) remains.
                    completeList = new List<Vector2>();
                    Vector2 a1 = Vector2.negativeInfinity;
                    Vector2 a2 = Vector2.negativeInfinity;
                    foreach (Vector2 point1 in points)
                    {
                        if (!a1.Equals(Vector2.negativeInfinity) && !a2.Equals(Vector2.negativeInfinity))
                        {
                            Vector2 vec1 = (a1 - point1).normalized;
                            Vector2 vec2 = (a2 - point1).normalized;
                            if (vec1.Equals(vec2))
                            {
                                completeList.Remove(a1);
                            }

                            completeList.Add(point1);
                        }
                        else
                        {
                            completeList.Add(point1);
                        }

                        a2 = a1;
                        a1 = point1;
                    }

                    points = completeList;
                }
            }

            // Gathered before RemoveTrack, which disconnects every end, so they can be reattached
            // to the merged track.
            List<Point> endPoints = boardTrack1.Track.EndPoints.Union(boardTrack2.Track.EndPoints)
                .Where(endPoint => endPoint != null).Distinct().ToList();
            RemoveTrack(boardTrack1);
            RemoveTrack(boardTrack2);

            Track track = CreateTrack(points);
            track.Active = true;

            endPoints.ForEach(endPoint => { Node.Connect(endPoint, track); });

            track.MaxSpeedIdx = maxSpeedIdx;
            return track;
        }

        /// <summary>
        /// With two neighbouring tracks, those tracks are joined back into one. With one track,
        /// that track gets a track end at the semaphore's point. With none, the semaphore is simply
        /// removed. Returns true only in the one-track case.
        /// </summary>
        public bool RemoveSemaphore(BoardSemaphore boardSemaphore)
        {
            Semaphore semaphore = boardSemaphore.Semaphore;

            Track[] tracks = semaphore.Connections.Where(connection => connection != null).OfType<Track>().ToArray();
            if (tracks.Length == 2)
            {
                // Each track drops the semaphore as a neighbour first, so JoinTracks does not
                // reconnect the semaphore that is being removed.
                tracks[0].RemoveNeighbour(boardSemaphore.Semaphore);
                tracks[1].RemoveNeighbour(boardSemaphore.Semaphore);
                JoinTracks(tracks[0].BoardTrack, tracks[1].BoardTrack, boardSemaphore.Point);
                RemoveSemaphoreObject(boardSemaphore);

                return false;
            }

            if (tracks.Length == 1)
            {
                tracks[0].RemoveNeighbour(semaphore);

                RemoveSemaphoreObject(boardSemaphore);
                // Placed after the semaphore object is removed, at the same grid point it
                // occupied.
                CreateTrackEnd(boardSemaphore.Point, tracks.First());

                return true;
            }

            RemoveSemaphoreObject(boardSemaphore);

            return false;
        }

        private void RemoveSemaphoreObject(BoardSemaphore boardSemaphore)
        {
            GameController.NodeRepository.RemoveNode(boardSemaphore.Semaphore);
            boardSemaphore.Clear();
        }

        /// <summary>
        /// Detaches every connection from the switch and caps each neighbouring track with a track
        /// end at its FreeEndGridPoint.
        /// </summary>
        public void RemoveSwitch(BoardSwitch boardSwitch)
        {
            Switch switchPoint = boardSwitch.Switch;

            foreach (Connection connection in switchPoint.Connections.Where(connection => connection != null))
            {
                connection.RemoveNeighbour(switchPoint);

                if (connection is Track track)
                {
                    CreateTrackEnd(track.FreeEndGridPoint, track);
                }
            }

            RemoveSwitchObject(boardSwitch);
        }

        private void RemoveSwitchObject(BoardSwitch boardSwitch)
        {
            GameController.NodeRepository.RemoveNode(boardSwitch.Switch);
            boardSwitch.Clear();
        }

        /// <summary>
        /// Disconnects whichever of the two ends are set, unregisters the track and clears its
        /// board object.
        /// </summary>
        public void RemoveTrack(BoardTrack boardTrack)
        {
            Debug.Log("Removing track: " + boardTrack.Track.Name);
            for (int i = 0; i < 2; i++)
            {
                if (boardTrack.Track.EndPoints[i] != null)
                {
                    Node.Disconnect(boardTrack.Track.EndPoints[i], boardTrack.Track);
                }
            }

            GameController.NodeRepository.RemoveNode(boardTrack.Track);

            boardTrack.Clear();
        }

        /// <summary>
        /// The name comes from the grid coordinates; Refresh runs after registration, as in
        /// CreateTrack.
        /// </summary>
        public Semaphore CreateSemaphore(Vector2 point, Semaphore.SemaphoreType type, RailroadDirection facing)
        {
            BoardSemaphore boardSemaphore = SemaphorePrefab.GetPooledInstance<BoardSemaphore>();
            boardSemaphore.transform.SetParent(transform);
            boardSemaphore.InitSemaphore(point);
            boardSemaphore.gameObject.isStatic = true;

            Semaphore semaphore = ScriptableObject.CreateInstance<Semaphore>();
            semaphore.InitSemaphore(facing, type, boardSemaphore);
            semaphore.SetName(point.x, point.y);
            GameController.NodeRepository.AddNode(semaphore);

            boardSemaphore.Refresh();

            return semaphore;
        }

        /// <summary>
        /// One grid unit is 96 world units on each axis.
        /// </summary>
        public const float ScaleRatioX = 96f;
        public const float ScaleRatioY = 96f;

        public StationSign CreateStationSign(float x, float y, string name)
        {
            // Scaling (x, y) gives (96x, 96y, 0), and the sign is then shifted right by half a
            // cell, 48 units; it starts hidden until ActivateNode enables it.
            Vector3 position = ScalePoint(new Vector2(x, y), 0f);
            var stationSign = Instantiate(StationSignPrefab, transform, true);
            stationSign.SetName(name);
            stationSign.transform.position = position + new Vector3(ScaleRatioX / 2, 0, 0);
            stationSign.gameObject.isStatic = true;
            stationSign.SignEnabled = false;
            return stationSign;
        }

        /// <summary>
        /// Unlike the other creators, this one does not refresh the visual; SplitTrack refreshes
        /// the node after connecting it.
        /// </summary>
        public Switch CreateSwitch(Vector2 point)
        {
            BoardSwitch boardSwitch = SwitchPrefab.GetPooledInstance<BoardSwitch>();
            boardSwitch.transform.SetParent(transform);
            boardSwitch.InitSwitch(point);
            boardSwitch.gameObject.isStatic = true;

            Switch switchPoint = ScriptableObject.CreateInstance<Switch>();
            switchPoint.InitSwitch(boardSwitch);
            switchPoint.SetName(point.x, point.y);
            GameController.NodeRepository.AddNode(switchPoint);

            return switchPoint;
        }

        /// <summary>
        /// Only the first and last points are used. The name combines the start x with the end y,
        /// and the visual is refreshed before the auto-block is registered.
        /// </summary>
        public AutoBlock CreateAutoBlock(IList<Vector2> points, int blocks)
        {
            Vector2 startPoint = points.First();
            Vector2 endPoint = points.Last();

            BoardAutoBlock boardAutoBlock = AutoBlockPrefab.GetPooledInstance<BoardAutoBlock>();
            boardAutoBlock.transform.SetParent(transform);
            boardAutoBlock.InitAutoBlock(startPoint, endPoint);
            boardAutoBlock.gameObject.isStatic = true;

            AutoBlock autoBlock = ScriptableObject.CreateInstance<AutoBlock>();
            autoBlock.InitAutoBlock(boardAutoBlock, blocks);
            autoBlock.SetName(startPoint.x, endPoint.y);
            boardAutoBlock.Refresh();

            GameController.NodeRepository.AddNode(autoBlock);

            return autoBlock;
        }

        /// <summary>
        /// The track end is connected to the track but not added to the node repository.
        /// </summary>
        public void CreateTrackEnd(Vector2 point, Track forTrack)
        {
            TrackEnd trackEnd = ScriptableObject.CreateInstance<TrackEnd>();
            trackEnd.InitTrackEnd(point);
            Node.Connect(trackEnd, forTrack);
        }

        /// <summary>
        /// Elevation goes into z with its sign flipped, so (2,3) at elevation 1 maps to (192, 288,
        /// -1).
        /// </summary>
        public static Vector3 ScalePoint(Vector2 point, float elevation = 0f)
        {
            return new Vector3(point.x * ScaleRatioX, point.y * ScaleRatioY, -elevation);
        }

        /// <summary>
        /// Marks the node active, deselects its visual if it has one, and shows the station sign of
        /// a track that belongs to a station.
        /// </summary>
        public void ActivateNode(Node node)
        {
            node.Active = true;
            if (node.GetBoardNode() != null)
            {
                node.GetBoardNode().Deselect();
            }

            if (node is Track track && track.Station != null)
            {
                track.Station.StationSign.SignEnabled = true;
            }
        }

        /// <summary>
        /// After activation, every track's speed index is overwritten with 2 and every auto-block's
        /// with 3, whatever was set before.
        /// </summary>
        public void ActivateAll()
        {
            foreach (Node node in GameController.NodeRepository.GetNodes())
            {
                ActivateNode(node);
            }

            GameController.NodeRepository.GetNodes().OfType<Track>().ForEach(track => { track.MaxSpeedIdx = 2; });
            GameController.NodeRepository.GetNodes().OfType<AutoBlock>()
                .ForEach(autoBlock => { autoBlock.MaxSpeedIdx = 3; });
        }

        /// <summary>
        /// Works in two passes: first each character node is mapped to a Station node, then every
        /// collected connection is rebuilt between the mapped nodes. An unknown station character
        /// makes the dictionary lookup throw; an unknown auto-block character throws
        /// ArgumentException.
        /// </summary>
        public void ConstructStationsTopology(LevelData levelData, Dictionary<char, Station> stationsByRef,
            Dictionary<char, List<AutoBlock>> autoBlockByRef)
        {
            StationsTopology = new Game.Topology.TopologyGraph<Station, AutoBlock>(null);
            Dictionary<Game.Topology.TopologyNode<char, char>, Game.Topology.TopologyNode<Station, AutoBlock>>
                nodeMapping = new Dictionary<Game.Topology.TopologyNode<char, char>, Game.Topology.TopologyNode<Station, AutoBlock>>();
            // Kept in a HashSet so a connection reached from more than one node is added only
            // once.
            HashSet<Game.Topology.TopologyConnection<char, char>> originConnections
                = new HashSet<Game.Topology.TopologyConnection<char, char>>();
            foreach (Game.Topology.TopologyNode<char, char> node in levelData.StationsTopology.Nodes)
            {
                nodeMapping[node] = StationsTopology.CreateNodeIfAbsent(stationsByRef[node.Value]);
                node.Neighbours.Values.ForEach(
                    connection => { originConnections.Add(connection); });
            }

            foreach (Game.Topology.TopologyConnection<char, char> originConnection in originConnections)
            {
                Game.Topology.TopologyNode<Station, AutoBlock> beginning = nodeMapping[originConnection.Ends[0]];
                Game.Topology.TopologyNode<Station, AutoBlock> end = nodeMapping[originConnection.Ends[1]];
                // Each auto-block character of the connection expands to its list of auto-blocks,
                // and the lists are flattened in order.
                List<AutoBlock> autoBlocksForConnection = originConnection.Values.SelectMany(c =>
                {
                    if (!autoBlockByRef.ContainsKey(c)) throw new ArgumentException(
                        $"Autoblock '{c}' not found in the game board.");
                    return autoBlockByRef[c];
                }).ToList();
                // Both end directions are passed reversed through Opposite, together with the
                // original length and the resolved auto-blocks.
                beginning.AddConnection(end, originConnection.EndDirections[0].Opposite(),
                    originConnection.EndDirections[1].Opposite(), originConnection.Length, autoBlocksForConnection);
            }
        }
    }
}
