/*
 * Turns a level's character grid into the railroad graph. One pass over every cell creates station
 * signs, semaphores, sinks and switches, and from each node traces the track that leaves it in
 * each direction not yet visited. LookupTrackBuilder does the tracing: it walks cells, collecting
 * bend points and any station or auto-block markings it crosses. The result becomes a track or an
 * auto block, wired to the nodes at its ends through EndpointRegistry. Both classes share the
 * visitedDirections map, so a track traced from one end is marked at its far end and is not traced
 * again. Finally the station builders are built into a LevelInstance and their topology is
 * constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board.Build;
using Game.Railroad;
using Game.Schedule;
using JetBrains.Annotations;
using UnityEngine;

namespace Game.Board
{
    public class GameBoardBuilder : MonoBehaviour
    {
        public GameBoard GameBoard;
        public GameGrid GameGrid;
        public EndpointRegistry Endpoints;
        /// <summary>
        /// Auto blocks grouped by the station character crossed on their path, passed to
        /// ConstructStationsTopology after the pass; cleared on each load.
        /// </summary>
        private readonly Dictionary<char, List<AutoBlock>> AutoBlockByRef = new Dictionary<char, List<AutoBlock>>();
        /// <summary>
        /// Per-cell bitmask of track directions already traced out of or into that cell, using the
        /// TrackDefinition.DirectionMasks bits; filled here and by LookupTrackBuilder, and emptied
        /// after the pass.
        /// </summary>
        private Dictionary<GridCell, byte> visitedDirections;

        /// <summary>
        /// Builds the whole board for one level and returns its stations. All three builder-owned
        /// collections are reset first, so the method can run again for a new level. Endpoints is
        /// replaced rather than reused because EndpointRegistry.Clear leaves a registry unusable.
        /// </summary>
        public LevelInstance LoadBoardForLevel(LevelData levelData)
        {
            Endpoints = new EndpointRegistry();
            AutoBlockByRef.Clear();
            visitedDirections = new Dictionary<GridCell, byte>();

            // Columns form the outer loop, so nodes are created column by column from west to
            // east. A track traced toward a later column registers its far end before the node
            // there exists, and that node's creator then connects to it through WesternTracks.
            for (var column = 0; column < GameGrid.ColumnsCount(); column++)
            for (var row = 0; row < GameGrid.RowsCount(); row++)
            {
                var ch = levelData.CharAt(row, column);
                
                var gridCell = GameGrid.GetGridCell(row, column);
                if (!this.visitedDirections.ContainsKey(gridCell))
                    this.visitedDirections.Add(gridCell, 0);

                // A station character counts as a sign only when the character to its left or
                // right is a space or '#'; station characters with other neighbours fall through
                // to the node checks. The column bounds keep the neighbour lookups inside the row,
                // and continue skips node creation for sign cells.
                if (GameBoard.IsStationIndication(ch)
                    && (((column < levelData.MaxColumns - 1) && (levelData.Level[row][column + 1] == ' '
                                                                 || levelData.Level[row][column + 1] == '#'))
                        || (column > 0 && (levelData.Level[row][column - 1] == ' '
                                           || levelData.Level[row][column - 1] == '#'))))
                {
                    // The Dictionary indexer throws KeyNotFoundException if the character has no
                    // entry in StationMap.
                    var stationBuilder = levelData.StationMap[ch];
                    var stationSign = GameBoard.CreateStationSign(column, row, stationBuilder.Name);
                    stationBuilder.WithStationSign(stationSign);
                    continue;
                }

                if (gridCell.IsSemaphore())
                {
                    // The East variants of the three semaphore contents face East; every other
                    // semaphore content is treated as facing West.
                    var railroadDirection = gridCell.Content == GridCell.ContentType.AutoSemaphoreEast ||
                                            gridCell.Content == GridCell.ContentType.ManualSemaphoreEast ||
                                            gridCell.Content == GridCell.ContentType.ShuntingSemaphoreEast
                        ? RailroadDirection.East
                        : RailroadDirection.West;
                    // Auto and Manual contents map directly; any other semaphore content becomes
                    // Shunting.
                    var type = gridCell.Content == GridCell.ContentType.AutoSemaphoreEast ||
                               gridCell.Content == GridCell.ContentType.AutoSemaphoreWest
                        ? Semaphore.SemaphoreType.Auto
                        : gridCell.Content == GridCell.ContentType.ManualSemaphoreEast ||
                          gridCell.Content == GridCell.ContentType.ManualSemaphoreWest
                            ? Semaphore.SemaphoreType.Manual
                            : Semaphore.SemaphoreType.Shunting;
                    CreateAndConnectSemaphore(column, row, railroadDirection, type);
                }

                // A sink traces its track only toward the east, then marks East as visited in its
                // cell.
                if (gridCell.IsSink())
                {
                    CreateSink(column, row);
                    LookupTrackAhead(gridCell, GridDirection.E, levelData.StationMap);
                    visitedDirections[gridCell] |= TrackDefinition.DirectionMasks[GridDirection.E];
                }

                if (gridCell.IsSwitch()) CreateAndConnectSwitch(column, row);

                // Each track connection of a semaphore or switch that was not already reached from
                // its other end is traced once and then marked, so it is never traced twice.
                if (gridCell.IsSemaphore() || gridCell.IsSwitch())
                    foreach (var direction in GridDirection.AllDirections)
                    {
                        if (!gridCell.HasConnection(GridCell.ConnectionType.Track, direction)) continue;
                        if ((visitedDirections[gridCell] & TrackDefinition.DirectionMasks[direction]) != 0) continue;
                        LookupTrackAhead(gridCell, direction, levelData.StationMap);
                        visitedDirections[gridCell] |= TrackDefinition.DirectionMasks[direction];
                    }
            }
            
            // Both the visited map and the registry are needed only during the pass. After
            // Endpoints.Clear the registry's dictionary is null, so nothing can register endpoints
            // until the next load creates a new registry.
            visitedDirections.Clear();

            Endpoints.Clear();
            // Each StationBuilder is built only after the pass has added all its tracks and its
            // sign; ToDictionary throws if two stations share a name.
            var levelInstance = new LevelInstance(levelData.StationMap.Select(keyValuePair => keyValuePair.Value.Build())
                .ToDictionary(station => station.Name));
            GameBoard.ConstructStationsTopology(levelData, levelInstance.StationsByRef, AutoBlockByRef);
            return levelInstance;
        }

        /// <summary>
        /// Traces the track leaving gridCell in the given direction. It becomes an AutoBlock if any
        /// auto-block cells were crossed, otherwise a Track. A station character seen on the way
        /// groups the auto block under that character; for a track, the character plus a positive
        /// track-number digit adds the track to that station's builder.
        /// </summary>
        private void LookupTrackAhead(GridCell gridCell, GridDirection direction,
            Dictionary<char, StationBuilder> stationBuilders)
        {
            var builder = LookupTrackBuilder.From(gridCell, direction, visitedDirections);

            var bendpoints = builder.GetPoints();
            // Zero or one point means the walk produced no segment, so there is nothing to create
            // or connect.
            if (bendpoints.Count <= 1) return;
            if (builder.AutoBlock > 0)
            {
                var newAutoBlock = CreateAndConnectAutoBlock(bendpoints, builder.AutoBlock);
                // The default char '\0' means no station character was crossed, so the auto block
                // stays ungrouped.
                if (builder.NodeName == default) return;

                if (!AutoBlockByRef.ContainsKey(builder.NodeName)) AutoBlockByRef[builder.NodeName] = new List<AutoBlock>();
                AutoBlockByRef[builder.NodeName].Add(newAutoBlock);
                return;
            }

            var track = CreateAndConnectTrack(bendpoints);
            // A track missing either a station character or a positive track number is plain
            // connecting track and belongs to no station.
            if (builder.NodeName == default || builder.TrackNumber <= 0) return;
            // A station character on a track with no StationMap entry is a level definition error.
            if (!stationBuilders.ContainsKey(builder.NodeName))
                throw new Exception($"Station [{builder.NodeName}] not found in station definitions.");

            stationBuilders[builder.NodeName].AddTrack(builder.TrackNumber, track);
        }

        /// <summary>
        /// Connects a new track to the node at its first point and records its last point as an
        /// open western end, which the node created there later picks up through WesternTracks.
        /// </summary>
        private Track CreateAndConnectTrack(List<Vector2> bendpoints)
        {
            var endpoint = Endpoints.GetOrCreateEndpoint(bendpoints.First());
            // A start point with tracks ending there but no node would mean one track continuing
            // straight into another; the level must place a node between them.
            if (endpoint.Point == null && endpoint.WesternTracks.Any())
                throw new ArgumentException("Can not extend track justy by another track");
            
            var track = GameBoard.CreateTrack(bendpoints);
            Node.Connect(endpoint.Point, track);

            Endpoints.RegisterTrack(bendpoints.Last(), track);

            return track;
        }

        /// <summary>
        /// Creates a semaphore at (column, row) and connects it to every track or auto block
        /// already registered as ending at that point.
        /// </summary>
        private Semaphore CreateAndConnectSemaphore(float x, float y, RailroadDirection facing,
            Semaphore.SemaphoreType type)
        {
            var point = new Vector2(x, y);
            var endpoint = Endpoints.GetOrCreateEndpoint(point);
            // Only one node of any kind may occupy an endpoint.
            if (endpoint.IsOccupied)
                throw new ArgumentException("Semaphore / switch / verticalSwitch / sink already present there: " +
                                            point);

            var semaphore = GameBoard.CreateSemaphore(point, type, facing);

            endpoint.WesternTracks.ForEach(connection => Node.Connect(semaphore, connection));
            Endpoints.RegisterSemaphore(point, semaphore);

            return semaphore;
        }

        /// <summary>
        /// Works like CreateAndConnectSemaphore, except that each incoming track is linked both
        /// ways explicitly: the switch records the connection, and the connection records the
        /// switch as a neighbour.
        /// </summary>
        private Switch CreateAndConnectSwitch(float x, float y)
        {
            var point = new Vector2(x, y);
            var endpoint = Endpoints.GetOrCreateEndpoint(point);
            if (endpoint.IsOccupied)
                throw new ArgumentException("Semaphore / switch / sink already present there: " + point);

            var switchNode = GameBoard.CreateSwitch(point);

            endpoint.WesternTracks.ForEach(connection =>
            {
                switchNode.AddConnection(connection);
                connection.AddNeighbour(switchNode);
            });
            Endpoints.RegisterSwitch(point, switchNode);

            return switchNode;
        }

        private Sink CreateSink(float x, float y)
        {
            var point = new Vector2(x, y);
            var endpoint = Endpoints.GetOrCreateEndpoint(point);
            if (endpoint.IsOccupied)
                throw new ArgumentException("Semaphore / switch / sink already present there:" + point);
            // A sink accepts at most one incoming track; FirstOrDefault below yields null when no
            // track ends here.
            if (endpoint.WesternTracks.Count > 1)
                throw new ArgumentException("Multiple tracks merge here - switch needed: " + point);
            var westernTrack = endpoint.WesternTracks.FirstOrDefault();
            // Unlike the other nodes, the sink is created here as a ScriptableObject rather than
            // through GameBoard, and is added to GameController.NodeRepository in this method.
            var newSink = ScriptableObject.CreateInstance<Game.Railroad.Sink>();
            newSink.InitSink(point);
            Node.Connect(newSink, westernTrack);
            newSink.SetName(x, y);
            Endpoints.RegisterSink(point, newSink);
            GameController.NodeRepository.AddNode(newSink);
            return newSink;
        }

        /// <summary>
        /// An auto block must start at a semaphore. It is connected to that semaphore, and its last
        /// point is registered as a western end, just like a track.
        /// </summary>
        private AutoBlock CreateAndConnectAutoBlock(IList<Vector2> points, int blocks)
        {
            var startPoint = points.First();
            var endPoint = points.Last();
            
            var endpoint = Endpoints.GetOrCreateEndpoint(startPoint);
            if (endpoint.Semaphore == null) throw new ArgumentException("Autoblock must be placed between semaphores.");
            if (endpoint.WesternTracks.Count > 1)
                throw new ArgumentException("Multiple tracks merge here - switch needed");
            var autoBlock = GameBoard.CreateAutoBlock(points, blocks);
            Node.Connect(endpoint.Semaphore, autoBlock);
            Endpoints.RegisterAutoBlock(endPoint,autoBlock);

            return autoBlock;
        }
    }

    /// <summary>
    /// Bookkeeping for one grid point during board building: the tracks and auto blocks that end
    /// there, and the single node placed on it.
    /// </summary>
    public class Endpoint
    {
        /// <summary>
        /// Connections whose last point is here, waiting for the node at this point to connect
        /// them.
        /// </summary>
        public readonly List<Connection> WesternTracks = new List<Connection>();
        private Point point;

        public Point Point
        {
            get => point;
            set => point = value;
        }

        /// <summary>
        /// Typed views of Point; each returns null when Point holds a different node type.
        /// </summary>
        public Semaphore Semaphore => Point as Semaphore;
        public Sink Sink => Point as Sink;
        public Switch Switch => Point as Switch;

        /// <summary>
        /// True for any node type, which is why each creator rejects a position that already holds
        /// a semaphore, switch or sink.
        /// </summary>
        public bool IsOccupied => Point != null;

        public override string ToString()
        {
            return "Endpoint with " + nameof(Point);
        }
    }

    /// <summary>
    /// Maps grid positions to Endpoint records, creating each record on first access. Keys compare
    /// by exact Vector2 value, so a track end and a node position meet only when their coordinates
    /// are identical.
    /// </summary>
    public class EndpointRegistry
    {
        private Dictionary<Vector2, Endpoint> endpoints = new Dictionary<Vector2, Endpoint>();

        public void RegisterTrack(Vector2 end, Track track)
        {
            GetOrCreateEndpoint(end).WesternTracks.Add(track);
        }

        public void RegisterAutoBlock(Vector2 end, AutoBlock autoBlock)
        {
            GetOrCreateEndpoint(end).WesternTracks.Add(autoBlock);
        }

        public void RegisterSemaphore(Vector2 point, Semaphore semaphore)
        {
            var endpoint = GetOrCreateEndpoint(point);
            // Only a second semaphore is rejected here; the callers check IsOccupied first, which
            // rules out the other node types.
            if (endpoint.Semaphore != null) throw new ArgumentException("semaphore already set at point: " + point);
            endpoint.Point = semaphore;
        }

        public void RegisterSink(Vector2 point, Sink sink)
        {
            var endpoint = GetOrCreateEndpoint(point);
            if (endpoint.Sink != null) throw new ArgumentException("sink already set at point:" + point);
            endpoint.Point = sink;
        }

        public void RegisterSwitch(Vector2 point, Switch switchNode)
        {
            var endpoint = GetOrCreateEndpoint(point);
            if (endpoint.Switch != null) throw new ArgumentException("switch already set there at point: " + point);
            endpoint.Point = switchNode;
        }

        public Endpoint GetOrCreateEndpoint(Vector2 point)
        {
            if (!endpoints.ContainsKey(point)) endpoints[point] = new Endpoint();
            return endpoints[point];
        }

        /// <summary>
        /// After this the dictionary is null, so any further call on this registry throws.
        /// </summary>
        public void Clear()
        {
            endpoints.Clear();
            endpoints = null;
        }
    }

    /// <summary>
    /// Walks the grid from a node cell along the track. It records a point at each change of
    /// direction and at the final cell, and collects the markings crossed on the way: the station
    /// character, the track-number digit and the count of auto-block cells.
    /// </summary>
    public class LookupTrackBuilder
    {
        /// <summary>
        /// Shared with GameBoardBuilder; the walk marks the arriving side of the node where it
        /// stops.
        /// </summary>
        private readonly Dictionary<GridCell, byte> visitedDirections;
        private readonly List<Vector2> points = new List<Vector2>();
        /// <summary>
        /// Starts as Zero so that the first Move step always records the start cell's point.
        /// </summary>
        private GridDirection lastDirection;
        private GridCell gridCell;
        public int AutoBlock { get; private set;}
        public char NodeName { get; private set; }
        public int TrackNumber { get; private set; }

        public static LookupTrackBuilder From(GridCell gridCell, GridDirection direction,
            Dictionary<GridCell, byte> visitedDirections)
        {
            return new LookupTrackBuilder(gridCell, direction, visitedDirections);
        }

        private LookupTrackBuilder(GridCell gridCell, GridDirection direction,
            Dictionary<GridCell, byte> visitedDirections)
        {
            this.gridCell = gridCell;
            this.visitedDirections = visitedDirections;
            lastDirection = GridDirection.Zero;
            AutoBlock = 0;
            // The whole walk runs inside the constructor, so From returns a finished result.
            Move(direction);
        }

        private void AddPoint()
        {
            var newPoint = gridCell.GetPoint();
            // Consecutive duplicate points are skipped, since a cell can be added both on a turn
            // and on stopping.
            if (!points.Any() || points.Last() != newPoint)
                points.Add(newPoint);
        }

        private void Move(GridDirection direction)
        {
            while (true)
            {
                // A point is recorded only where the heading changes, so straight runs add no
                // intermediate points.
                if (!lastDirection.Equals(direction)) AddPoint();
                lastDirection = direction;
                var newGridCell = gridCell.Move(direction);
                if (GameBoard.IsStationIndication(newGridCell.Symbol))
                    NodeName = newGridCell.Symbol;
                else if (GameBoard.IsStationNumberIndication(newGridCell.Symbol))
                    TrackNumber = newGridCell.Symbol - '0';

                // Reaching another node ends the walk. Its side facing back along the path is
                // marked visited, so that node does not trace this track again.
                if (newGridCell.IsSwitch() || newGridCell.IsSemaphore() || newGridCell.IsSink())
                {
                    MadeMove(newGridCell);
                    AddPoint();
                    if (!visitedDirections.ContainsKey(newGridCell)) visitedDirections.Add(newGridCell, 0);
                    visitedDirections[newGridCell] |= TrackDefinition.DirectionMasks[direction.Opposite()];
                    return;
                }

                switch (newGridCell.Content)
                {
                    // Platform and auto-block cells are crossed heading east whatever the current
                    // direction; each auto-block cell adds one to AutoBlock.
                    case GridCell.ContentType.Platform:
                        MadeMove(newGridCell);
                        direction = GridDirection.E;
                        continue;
                    case GridCell.ContentType.AutoBlock:
                        AutoBlock++;
                        MadeMove(newGridCell);
                        direction = GridDirection.E;
                        continue;
                }

                var connections = newGridCell.Connections[GridCell.ConnectionType.Track];
                // Removes the side the walk entered through from the cell's connection mask.
                // Example: moving east enters through West. A cell connected West|North leaves
                // North, so the walk turns north and the next loop pass records this cell as a
                // bend. A cell connected West|East leaves East, and no point is added.
                var left = (byte) (connections ^ TrackDefinition.DirectionMasks[lastDirection.Opposite()]);
                if (connections != 0)
                {
                    // Only the way back is left, a dead end, so this cell becomes the last point.
                    if (left == 0)
                    {
                        MadeMove(newGridCell);
                        AddPoint();
                        return;
                    }

                    MadeMove(newGridCell);
                    direction = TrackDefinition.DirectionMasksReversed[left];
                    continue;
                }

                // With no track connections the walk stops; the cell's point is added only when
                // its content is Null.
                if (newGridCell.Content == GridCell.ContentType.Null) AddPoint();
                return;
            }
        }

        private void MadeMove(GridCell newGridCell)
        {
            gridCell = newGridCell;
        }

        public List<Vector2> GetPoints()
        {
            return points;
        }
    }

    /// <summary>
    /// Built stations indexed both by name and by the level character that marks them; ToDictionary
    /// throws if two stations share a LevelChar.
    /// </summary>
    public class LevelInstance
    {
        public readonly Dictionary<string, Station> Stations;
        public readonly Dictionary<char, Station> StationsByRef;

        public LevelInstance(Dictionary<string, Station> stations)
        {
            Stations = stations;
            StationsByRef = stations.Values.ToDictionary(station => station.LevelChar);
        }
    }
}
