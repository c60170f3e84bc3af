using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using TMPro;
using UnityEngine;

namespace Game.Board.Build
{
    /// <summary>
    /// One cell of the build grid, made from GameGrid.GridCellPrefab. It holds the map character,
    /// what stands on the cell and its track connections as a mask of
    /// TrackDefinition.DirectionMasks, and answers the build rules for that cell. The collider on
    /// the BuildGrid layer brings the pointer here through BuildInputController.
    /// </summary>
    public class GridCell : MonoBehaviour
    {
        public enum ContentType
        {
            Null,
            Wall,
            Platform,
            AutoBlock,
            Sink,
            Sign,
            AutoSemaphoreEast,
            AutoSemaphoreWest,
            ManualSemaphoreEast,
            ManualSemaphoreWest,
            ShuntingSemaphoreEast,
            ShuntingSemaphoreWest,
        }

        public enum ConnectionType
        {
            Track,
        }

        //tint of the cell
        public SpriteRenderer Background;

        //outline, shown where the cell meets a neighbour of the other kind (empty or not)
        public SpriteRenderer Border;

        //price of a possible destination
        public TextMeshPro Price;

        private GameGrid gameGrid;

        public int Row { get; private set; }
        public int Column { get; private set; }
        public char Symbol { get; set; }
        public ContentType Content { get; private set; }

        /// <summary>
        /// Every connection type has its mask from the start, 0 meaning no connection.
        /// </summary>
        public Dictionary<ConnectionType, byte> Connections { get; } =
            ((ConnectionType[]) Enum.GetValues(typeof(ConnectionType))).ToDictionary(type => type, type => (byte) 0);

        /// <summary>
        /// Places the cell on its grid point, in GameGrid space, at the same scale as the board.
        /// </summary>
        public void InitCell(int row, int column, GameGrid grid)
        {
            Row = row;
            Column = column;
            gameGrid = grid;
            transform.localPosition = GameBoard.ScalePoint(GetPoint());
        }

        public void SetContent(ContentType content)
        {
            Content = content;
            RefreshColor();
        }

        public Vector2 GetPoint()
        {
            return new Vector2(Column, Row);
        }

        /// <summary>
        /// Off the grid this gives GameGrid's hidden void cell, never null.
        /// </summary>
        public GridCell Move(GridDirection direction)
        {
            return gameGrid.GetGridCell(Row + direction.Row, Column + direction.Column);
        }

        //
        //  Connections
        //

        public bool HasConnection(ConnectionType type, GridDirection direction)
        {
            return (Connections[type] & TrackDefinition.DirectionMasks[direction]) != 0;
        }

        public void AddConnection(ConnectionType type, GridDirection direction)
        {
            Connections[type] |= TrackDefinition.DirectionMasks[direction];
        }

        public void RemoveConnection(ConnectionType type, GridDirection direction)
        {
            Connections[type] &= (byte) ~TrackDefinition.DirectionMasks[direction];
        }

        public void RemoveConnections(ConnectionType type)
        {
            Connections[type] = 0;
        }

        public int ConnectionsCount(ConnectionType type)
        {
            int count = 0;
            for (int mask = Connections[type]; mask != 0; mask &= mask - 1)
            {
                count++;
            }

            return count;
        }

        //
        //  What is on the cell
        //

        public bool IsSemaphore()
        {
            return Content == ContentType.AutoSemaphoreEast || Content == ContentType.AutoSemaphoreWest ||
                Content == ContentType.ManualSemaphoreEast || Content == ContentType.ManualSemaphoreWest ||
                Content == ContentType.ShuntingSemaphoreEast || Content == ContentType.ShuntingSemaphoreWest;
        }

        public bool IsSink()
        {
            return Content == ContentType.Sink;
        }

        /// <summary>
        /// Three or more track connections make a junction, as every switch glyph of
        /// TrackDefinition has.
        /// </summary>
        public bool IsSwitch()
        {
            return !IsSemaphore() && ConnectionsCount(ConnectionType.Track) >= 3;
        }

        /// <summary>
        /// A plain pass-through cell. A dead end is not one.
        /// </summary>
        public bool IsPureTrack()
        {
            return Content == ContentType.Null && ConnectionsCount(ConnectionType.Track) == 2;
        }

        public bool IsEmptySpace()
        {
            return Content == ContentType.Null && Connections[ConnectionType.Track] == 0;
        }

        /// <summary>
        /// The semaphore node standing on this cell, found by position, so the temporary ones of a
        /// bulldoze on a plain track cell are found too.
        /// </summary>
        public BoardSemaphore GetBoardSemaphore()
        {
            var point = GetPoint();
            var semaphore = GameController.NodeRepository.GetNodes().OfType<Semaphore>()
                .FirstOrDefault(node => node.BoardSemaphore != null && node.BoardSemaphore.Point == point);
            return semaphore != null ? semaphore.BoardSemaphore : null;
        }

        public BoardSwitch GetBoardSwitch()
        {
            var point = GetPoint();
            var switchNode = GameController.NodeRepository.GetNodes().OfType<Switch>()
                .FirstOrDefault(node => node.BoardSwitch != null && node.BoardSwitch.Point == point);
            return switchNode != null ? switchNode.BoardSwitch : null;
        }

        /// <summary>
        /// A track whose line passes through this cell, at a bend or inside a segment. Only tracks
        /// in the node repository are seen, and exclude is skipped.
        /// </summary>
        public BoardTrack GetBoardTrack(BoardTrack exclude = null)
        {
            var track = TracksThrough(exclude).FirstOrDefault();
            return track != null ? track.BoardTrack : null;
        }

        private IEnumerable<Track> TracksThrough(BoardTrack exclude = null)
        {
            var point = GetPoint();
            return GameController.NodeRepository.GetNodes().OfType<Track>()
                .Where(node => node.BoardTrack != null && node.BoardTrack != exclude &&
                    GameBoard.GetTrackPointIndex(node.BoardTrack, point) != -1);
        }

        //
        //  Build rules
        //

        /// <summary>
        /// A semaphore connects only east and west. A plain cell takes one more side when the
        /// sides together still make a track shape of TrackDefinition, and the diagonal is not
        /// squeezed. Walls, platforms, auto blocks, sinks and signs take none.
        /// </summary>
        public bool CanBuildNewTrackHere(GridDirection side)
        {
            if (Content != ContentType.Null && !IsSemaphore()) return false;
            if (HasConnection(ConnectionType.Track, side)) return false;
            if (IsSemaphore()) return side.IsEast || side.IsWest;
            if (IsSqueezed(side)) return false;

            var mask = (byte) (Connections[ConnectionType.Track] | TrackDefinition.DirectionMasks[side]);
            return Connections[ConnectionType.Track] == 0 || (TrackDefinition.PossibleTracks.ContainsValue(mask) && !UnderTrain());
        }

        public IEnumerable<GridDirection> PossibleTrackDirections()
        {
            return GridDirection.AllDirections.Where(CanBuildNewTrackHere).ToList();
        }

        /// <summary>
        /// New track starts from a semaphore or from existing track that can take another side.
        /// </summary>
        public bool CanBuildTrackFromThere()
        {
            if (Content != ContentType.Null && !IsSemaphore()) return false;
            if (!IsSemaphore() && (Connections[ConnectionType.Track] == 0 || UnderTrain())) return false;
            return PossibleTrackDirections().Any();
        }

        /// <summary>
        /// A track running in the given direction stops on this cell: at a semaphore, at anything
        /// placed on the cell, at existing track, or when its next diagonal step is squeezed.
        /// </summary>
        public bool NewTrackEndsHere(GridDirection direction)
        {
            return Content != ContentType.Null ||
                Connections[ConnectionType.Track] != 0 ||
                IsSqueezed(direction);
        }

        /// <summary>
        /// A semaphore stands on straight east-west track only. An existing semaphore qualifies too,
        /// which is how it is flipped or changed, unless it is locked (station entries, auto block
        /// ends).
        /// </summary>
        public bool CanBuildSemaphoreThere(Semaphore.SemaphoreType type)
        {
            var eastWest = (byte) (TrackDefinition.DirectionMasks[GridDirection.E] | TrackDefinition.DirectionMasks[GridDirection.W]);
            var mask = Connections[ConnectionType.Track];
            if (mask == 0 || (mask & ~eastWest) != 0) return false;
            if (Content == ContentType.Null) return !UnderTrain();
            if (!IsSemaphore()) return false;

            var boardSemaphore = GetBoardSemaphore();
            return boardSemaphore != null && !boardSemaphore.Semaphore.Locked;
        }

        public bool CanBulldozeSemaphore()
        {
            if (!IsSemaphore()) return false;

            var boardSemaphore = GetBoardSemaphore();
            return boardSemaphore != null && !boardSemaphore.Semaphore.Locked;
        }

        /// <summary>
        /// Only a switch made of tracks can be taken apart.
        /// </summary>
        public bool CanBulldozeSwitch()
        {
            if (!IsSwitch()) return false;

            var boardSwitch = GetBoardSwitch();
            return boardSwitch != null && boardSwitch.Switch.Connections.All(connection => connection is Track);
        }

        public bool CanBulldozeFromThere()
        {
            return (IsPureTrack() ||
                (IsSemaphore() && Connections[ConnectionType.Track] != 0) ||
                CanBulldozeSwitch()) && !UnderTrain();
        }

        public IEnumerable<GridDirection> PossibleBulldozeDirections()
        {
            return GridDirection.AllDirections.Where(direction => HasConnection(ConnectionType.Track, direction)).ToList();
        }

        /// <summary>
        /// A train stands on a track through this cell, so the track must not be split or removed
        /// under it.
        /// </summary>
        private bool UnderTrain()
        {
            return TracksThrough().Any(node =>
                node.AllocationState == Node.State.Occupied || node.AllocationState == Node.State.Shunting);
        }

        /// <summary>
        /// A diagonal step is squeezed when the two cells at its corners are both taken by
        /// something placed on them, or when a diagonal track already runs between them.
        /// </summary>
        private bool IsSqueezed(GridDirection direction)
        {
            if (direction.Row == 0 || direction.Column == 0) return false;

            var rowCorner = Move(new GridDirection(new[] {direction.Row, 0}));
            var columnCorner = Move(new GridDirection(new[] {0, direction.Column}));
            var across = new GridDirection(new[] {-direction.Row, direction.Column});

            return (rowCorner.Content != ContentType.Null && columnCorner.Content != ContentType.Null) ||
                rowCorner.HasConnection(ConnectionType.Track, across) ||
                columnCorner.HasConnection(ConnectionType.Track, across.Opposite());
        }

        //
        //  Tints and labels
        //

        public void RefreshColor()
        {
            Price.enabled = false;

            if (IsSemaphore())
            {
                Background.color = gameGrid.GridColors.SemaphoreColor;
            }
            else if (Content != ContentType.Null)
            {
                Background.color = gameGrid.GridColors.ContentColor;
            }
            else if (Connections[ConnectionType.Track] != 0)
            {
                Background.color = gameGrid.GridColors.TrackColor;
            }
            else
            {
                Background.color = gameGrid.GridColors.EmptyColor;
            }
        }

        /// <summary>
        /// Reads the four side neighbours, so it runs once every cell of the grid is loaded.
        /// </summary>
        public void RefreshBorders()
        {
            bool empty = IsEmptySpace();
            Border.enabled = Move(GridDirection.N).IsEmptySpace() != empty ||
                Move(GridDirection.E).IsEmptySpace() != empty ||
                Move(GridDirection.S).IsEmptySpace() != empty ||
                Move(GridDirection.W).IsEmptySpace() != empty;
        }

        public void Highlight()
        {
            Background.color = gameGrid.GridColors.HighlightColor;
        }

        public void PossibleBuild()
        {
            Background.color = gameGrid.GridColors.PossibleBuildColor;
        }

        public void Select()
        {
            Background.color = gameGrid.GridColors.SelectedColor;
        }

        /// <summary>
        /// Shown until the next RefreshColor.
        /// </summary>
        public void SetPrice(int price)
        {
            Price.text = $"{price:#,##0}";
            Price.enabled = true;
        }

        //
        //  Pointer, from BuildInputController
        //

        public void MouseClicked()
        {
            gameGrid.CellMouseUpAsButton(this);
        }

        public void MouseRightClicked()
        {
            gameGrid.CellMouseUpRightButton(this);
        }

        public void MouseEnter()
        {
            gameGrid.CellMouseEnter(this);
        }

        public void MouseExit()
        {
            gameGrid.CellMouseExit(this);
        }

        /// <summary>
        /// What GameGrid's save keeps of a cell. Load places the cell again through InitCell,
        /// because the grid may hand it a fresh cell.
        /// </summary>
        [Serializable]
        public class SavedGridCell
        {
            public readonly int row;
            public readonly int column;
            private readonly char symbol;
            private readonly ContentType content;
            private readonly Dictionary<ConnectionType, byte> connections;

            public SavedGridCell(GridCell cell)
            {
                row = cell.Row;
                column = cell.Column;
                symbol = cell.Symbol;
                content = cell.Content;
                connections = new Dictionary<ConnectionType, byte>(cell.Connections);
            }

            public void Load(GridCell cell, GameGrid grid)
            {
                cell.InitCell(row, column, grid);
                cell.Symbol = symbol;
                foreach (var pair in connections)
                {
                    cell.Connections[pair.Key] = pair.Value;
                }

                cell.SetContent(content);
            }
        }
    }
}
