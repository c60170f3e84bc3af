/*
 * Builds a grid of GridCell objects from a level's character map and turns mouse events on those
 * cells into building actions: laying track, placing or changing semaphores, and bulldozing runs
 * of track. Each cell stores per-direction track connection bits. The railroad graph on the
 * GameBoard (tracks, semaphores and switches, registered with GameController.NodeRepository) is
 * changed along with those bits. Track laying and bulldozing take two clicks: the first sets
 * currentlyBuiltTrack or bulldozeOrigin and fills destinations with highlighted cells, and a click
 * on one of those cells carries out the action. FinishTrack, FinishBulldoze or SetTypeToBuild
 * reset that state, and every charge or payout goes through CurrencyWallet and is shown as
 * floating text.
 */
namespace Game.Board.Build
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Game.Railroad;
    using UnityEngine;

    public partial class GameGrid : MonoBehaviour
    {
        /// <summary>
        /// The active tool. Track and Bulldoze take a first click and then a click on a highlighted
        /// destination. The three semaphore values act on a single click and are mapped to
        /// Semaphore.SemaphoreType by SemaphoreType().
        /// </summary>
        public enum TypeToBuild
        {
            Track,
            ManualSemaphore,
            AutoSemaphore,
            ShuntingSemaphore,
            Bulldoze,
        }

        public GridColors GridColors;
        public GridCell GridCellPrefab;
        public BoardTrack BoardTrackPrefab;
        public GameBoard GameBoard;
        public Score.CryptoCurrencyWallet CurrencyWallet;
        public ScrollText ScrollTextPrefab;
        public ResearchController ResearchController;

        /// <summary>
        /// Marker shown two units above a hovered cell when the current tool cannot act there.
        /// CellMouseExit and Hide turn it off again.
        /// </summary>
        public GameObject CantBuildCell;

        /// <summary>
        /// Indexed as [row][column]. After LoadLevel every row holds MaxColumns cells. It is null
        /// before a level is loaded and after Clear.
        /// </summary>
        private GridCell[][] cells;
        /// <summary>
        /// Non-null only while a track is being laid. Its Origin is the cell that the next segment
        /// starts from.
        /// </summary>
        private NewTrack currentlyBuiltTrack;
        /// <summary>
        /// Cells highlighted as valid second-click targets for the pending track or bulldoze. Being
        /// a set, a cell reached twice is stored once. It is emptied only by ClearDestinations,
        /// which also resets each cell's colour.
        /// </summary>
        private readonly HashSet<GridCell> destinations = new HashSet<GridCell>();
        /// <summary>
        /// First cell of a pending bulldoze, or null when none is pending.
        /// </summary>
        private GridCell bulldozeOrigin = null;
        private GridCell voidCell;
        private TypeToBuild typeToBuild = TypeToBuild.Track;

        //
        //  Level generating and creating
        //

        public void LoadLevel(LevelData levelData)
        {
            // Semaphore cells found in the first pass. Their east/west connections depend on
            // neighbours that may not exist yet when the cell is made, so they are wired in a
            // second pass.
            var placeholders = new HashSet<GridCell>();
            // An inactive cell that GetGridCell returns for points off the grid, so callers never
            // receive null. It is made first, because the semaphore pass and RefreshBorders below
            // already step off the grid.
            voidCell = Instantiate(GridCellPrefab, transform);
            voidCell.InitCell(0, 0, this);
            voidCell.gameObject.SetActive(false);

            // Level[row][column] is read for every column below MaxColumns, so every level row
            // string must be at least that long.
            cells = new GridCell[levelData.LevelRows][];
            for (int row = 0; row < levelData.LevelRows; row++)
            {
                cells[row] = new GridCell[levelData.MaxColumns];

                for (int column = 0; column < levelData.MaxColumns; column++)
                {
                    var gridCell = Instantiate(GridCellPrefab, transform);
                    gridCell.InitCell(row, column, this);

                    cells[row][column] = gridCell;

                    char symbol = levelData.Level[row][column];
                    // The next character on the same row lets a station character be classified.
                    // In the last column a space is passed instead, so a station character there
                    // becomes a Sign.
                    var contentType = DetermineContent(symbol, column + 1 < levelData.MaxColumns ? levelData.Level[row][column + 1] : ' ');

                    gridCell.Symbol = symbol;
                    gridCell.SetContent(contentType);

                    // Track symbols take their connection byte directly from PossibleTracks.
                    // Platforms and auto blocks get a straight east–west mask. Semaphore cells get
                    // no connection in this pass.
                    if (TrackDefinition.PossibleTracks.ContainsKey(symbol))
                    {
                        gridCell.Connections[GridCell.ConnectionType.Track] = TrackDefinition.PossibleTracks[symbol];
                    }
                    else if (contentType == GridCell.ContentType.Platform || contentType == GridCell.ContentType.AutoBlock)
                    {
                        gridCell.Connections[GridCell.ConnectionType.Track] =
                            (byte)(TrackDefinition.DirectionMasks[GridDirection.E] | TrackDefinition.DirectionMasks[GridDirection.W]);
                    }

                    if (gridCell.IsSemaphore())
                    {
                        placeholders.Add(gridCell);
                    }
                }
            }

            // A semaphore connects east or west only when the neighbour on that side already
            // points a track connection back at it. A neighbour off the grid is the inactive
            // voidCell, which is given no connections here.
            foreach (var gridCell in placeholders)
            {
                var cell = gridCell.Move(GridDirection.E);
                if (cell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W))
                {
                    gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
                }

                cell = gridCell.Move(GridDirection.W);
                if (cell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E))
                {
                    gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
                }
            }

            // Borders are refreshed in their own pass after every connection is set, so each call
            // sees the final connections of the whole grid.
            for (int row = 0; row < levelData.LevelRows; row++)
            {
                for (int column = 0; column < levelData.MaxColumns; column++)
                {
                    cells[row][column].RefreshBorders();
                }
            }
        }

        /// <summary>
        /// Classification order matters. A station-number character is always a Platform. A station
        /// character followed by a number is a Platform, followed by '=', '&gt;', ']' or ')' it is
        /// an AutoBlock, and otherwise it is a Sign. Anything else is looked up in ContentMap and
        /// falls back to Null. For example, a station character followed by '=' gives AutoBlock,
        /// and the same character followed by a space gives Sign.
        /// </summary>
        private static GridCell.ContentType DetermineContent(char c, char nextChar)
        {
            if (GameBoard.IsStationNumberIndication(c)) return GridCell.ContentType.Platform;
            if (GameBoard.IsStationIndication(c))
            {
                if (GameBoard.IsStationNumberIndication(nextChar)) return GridCell.ContentType.Platform;
                if (nextChar == '=' || nextChar == '>' || nextChar == ']' || nextChar == ')') return GridCell.ContentType.AutoBlock;
                return GridCell.ContentType.Sign;
            }

            if (TrackDefinition.ContentMap.ContainsKey(c)) return TrackDefinition.ContentMap[c];
            return GridCell.ContentType.Null;
        }

        /// <summary>
        /// Resets the colour of every cell, which removes selection and highlight marks, and hides
        /// the can't-build marker.
        /// </summary>
        public void Hide()
        {
            for (int row = 0; row < cells.Length; row++)
            {
                for (int column = 0; column < cells[row].Length; column++)
                {
                    cells[row][column].RefreshColor();
                }
            }

            CantBuildCell.SetActive(false);
        }

        public void Show()
        {
        }

        /// <summary>
        /// Does nothing when no grid is loaded. Afterwards cells is null, so a second call does
        /// nothing. voidCell is destroyed only inside the check, so it shares the grid's lifetime.
        /// </summary>
        public void Clear()
        {
            if (cells != null)
            {
                for (int row = 0; row < cells.Length; row++)
                {
                    for (int column = 0; column < cells[row].Length; column++)
                    {
                        Destroy(cells[row][column]);
                        Destroy(cells[row][column].gameObject);
                    }
                }

                cells = null;
                Destroy(voidCell.gameObject);
            }
        }

        //
        //  Click events of cells
        //

        public void CellMouseEnter(GridCell gridCell)
        {
            // While a track or bulldoze is pending, only a cell in destinations counts as
            // buildable. Otherwise each tool test also checks typeToBuild, so at most one of the
            // three can succeed.
            bool possibleBuild = false;
            if (currentlyBuiltTrack != null || bulldozeOrigin != null)
            {
                if (destinations.Contains(gridCell)) possibleBuild = true;
            }
            else if (CanBuildTrackFrom(gridCell))
            {
                possibleBuild = true;
            }
            else if (CanBuildSemaphoreThere(gridCell))
            {
                possibleBuild = true;
            }
            else if (CanBulldozeFrom(gridCell))
            {
                possibleBuild = true;
            }

            if (possibleBuild)
            {
                gridCell.Highlight();
            }
            else
            {
                CantBuild(gridCell);
            }
        }

        private void CantBuild(GridCell gridCell)
        {
            // Empty-space cells never show the marker, so it appears only over cells with content.
            if (gridCell.IsEmptySpace()) return;
            CantBuildCell.SetActive(true);
            CantBuildCell.transform.localPosition = gridCell.transform.localPosition + new Vector3(0, 2, 0);
        }

        public void CellMouseExit(GridCell gridCell)
        {
            // A destination keeps its highlight when the cursor leaves; Highlight re-adds it, and
            // the set ignores the duplicate. Any other cell has its colour reset, except the
            // current track origin or the bulldoze origin, which stay selected. Under a semaphore
            // tool every non-destination cell is reset.
            if (destinations.Contains(gridCell))
            {
                Highlight(gridCell);
            }
            else
            {
                if ((typeToBuild == TypeToBuild.Track && (currentlyBuiltTrack == null || currentlyBuiltTrack.Origin != gridCell)) ||
                    (typeToBuild == TypeToBuild.Bulldoze && gridCell != bulldozeOrigin) ||
                    IsTypeToBuildSemaphore())
                {
                    gridCell.RefreshColor();
                }
            }

            CantBuildCell.SetActive(false);
        }

        /// <summary>
        /// Left-click dispatch. With the Track tool, the first click on a valid cell starts a track
        /// and a click on a highlighted destination builds a segment. Semaphore tools place or
        /// change a semaphore at once. The Bulldoze tool checks a run destination first, then
        /// removes a lone semaphore, then starts a new bulldoze. Clicks matching none of these are
        /// ignored.
        /// </summary>
        public void CellMouseUpAsButton(GridCell gridCell)
        {
            if (typeToBuild == TypeToBuild.Track)
            {
                if (currentlyBuiltTrack == null &&
                    CanBuildTrackFrom(gridCell))
                {
                    StartTrack(gridCell);
                    return;
                }

                if (currentlyBuiltTrack != null &&
                    destinations.Contains(gridCell))
                {
                    BuildTrack(gridCell);
                    return;
                }
            }
            else
            {
                if (IsTypeToBuildSemaphore() &&
                    CanBuildSemaphoreThere(gridCell))
                {
                    PlaceSemaphore(gridCell);
                    return;
                }

                if (typeToBuild == TypeToBuild.Bulldoze)
                {
                    // A highlighted semaphore or switch at the end of a run is tested here first,
                    // so clicking it bulldozes the run instead of removing the semaphore alone.
                    if (bulldozeOrigin != null && destinations.Contains(gridCell))
                    {
                        BulldozeTrack(gridCell);
                        return;
                    }

                    // Reached when the click is not a run destination. A semaphore can be removed
                    // even while a bulldoze origin is selected.
                    if (gridCell.CanBulldozeSemaphore())
                    {
                        RemoveSemaphore(gridCell);
                        return;
                    }

                    // A new bulldoze starts only when none is pending.
                    if (bulldozeOrigin == null && gridCell.CanBulldozeFromThere())
                    {
                        StartBulldoze(gridCell);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// A right click ends a pending track, keeping what was built, or cancels a pending
        /// bulldoze. With a semaphore tool, it removes the semaphore under the cursor and pays out
        /// as for bulldozing.
        /// </summary>
        public void CellMouseUpRightButton(GridCell cell)
        {
            if (typeToBuild == TypeToBuild.Track && currentlyBuiltTrack != null)
            {
                FinishTrack();
            }
            else if (typeToBuild == TypeToBuild.Bulldoze && bulldozeOrigin != null)
            {
                FinishBulldoze();
            }
            else if (IsTypeToBuildSemaphore())
            {
                if (cell.CanBulldozeSemaphore()) RemoveSemaphore(cell);
            }
        }

        private bool IsTypeToBuildSemaphore()
        {
            return typeToBuild == TypeToBuild.ManualSemaphore ||
                typeToBuild == TypeToBuild.ShuntingSemaphore ||
                typeToBuild == TypeToBuild.AutoSemaphore;
        }

        private bool CanBulldozeFrom(GridCell gridCell)
        {
            return typeToBuild == TypeToBuild.Bulldoze &&
                gridCell.CanBulldozeFromThere();
        }

        private bool CanBuildTrackFrom(GridCell gridCell)
        {
            return typeToBuild == TypeToBuild.Track &&
                gridCell.CanBuildTrackFromThere();
        }

        private bool CanBuildSemaphoreThere(GridCell gridCell)
        {
            return IsTypeToBuildSemaphore() &&
                gridCell.CanBuildSemaphoreThere(SemaphoreType(typeToBuild));
        }

        /// <summary>
        /// direction is the side of the target cell that faces back toward the origin, which
        /// FindBuildDestinations passes as dir.Opposite().
        /// </summary>
        private bool CanBuildNewTrackTo(GridCell gridCell, GridDirection direction)
        {
            return typeToBuild == TypeToBuild.Track && gridCell.CanBuildNewTrackHere(direction);
        }

        //
        //  Semaphores
        //

        private void PlaceSemaphore(GridCell gridCell)
        {
            // This also throws for non-semaphore tools, so the code below runs only for the three
            // semaphore tools.
            Semaphore.SemaphoreType semaphoreType = SemaphoreType(typeToBuild);
            // Clicking an existing semaphore flips or retypes it through UpdateSemaphore.
            // Otherwise a new semaphore is bought and inserted into the track under the cell.
            if (gridCell.IsSemaphore())
            {
                var clickedSemaphore = gridCell.GetBoardSemaphore();
                if (clickedSemaphore == null) throw new InvalidOperationException("No semaphore clicked when changing semaphore.");
                UpdateSemaphore(clickedSemaphore, gridCell, semaphoreType);
            }
            else
            {
                // The money check comes before any change, so a failed purchase leaves the board
                // and the grid untouched.
                if (!CurrencyWallet.CanBuySemaphore(semaphoreType))
                {
                    ShowNoMoneyText(gridCell);
                    return;
                }

                var clickedTrack = gridCell.GetBoardTrack();
                if (clickedTrack == null) throw new InvalidOperationException("No track clicked when placing semaphore.");

                // Inserts the semaphore node into the board track at this grid point, dividing the
                // track there.
                GameBoard.SplitTrackWithSemaphore(gridCell.GetPoint(), clickedTrack, semaphoreType);

                GridCell.ContentType semaphoreContent;
                // A new semaphore always starts facing east. The default branch cannot be reached,
                // because SemaphoreType above throws for any other tool.
                switch (typeToBuild)
                {
                    case TypeToBuild.ManualSemaphore:
                        semaphoreContent = GridCell.ContentType.ManualSemaphoreEast;
                        break;
                    case TypeToBuild.AutoSemaphore:
                        semaphoreContent = GridCell.ContentType.AutoSemaphoreEast;
                        break;
                    case TypeToBuild.ShuntingSemaphore:
                        semaphoreContent = GridCell.ContentType.ShuntingSemaphoreEast;
                        break;
                    default:
                        semaphoreContent = GridCell.ContentType.Wall;
                        break;
                }

                // BuySemaphore returns the amount charged, which is shown as a negative change.
                int amount = CurrencyWallet.BuySemaphore(semaphoreType);
                ShowMoneyChange(gridCell, -amount);
                gridCell.SetContent(semaphoreContent);
            }

            Debug.LogFormat("Placing semaphore: row={0} column={1}", gridCell.Row, gridCell.Column);
            Debug.LogFormat("Nodes count: {0}", GameController.NodeRepository.GetNodes().Count);
        }

        /// <summary>
        /// Maps the three semaphore tools to railroad semaphore types and throws
        /// InvalidOperationException for Track and Bulldoze.
        /// </summary>
        private static Semaphore.SemaphoreType SemaphoreType(TypeToBuild typeToBuild)
        {
            switch (typeToBuild)
            {
                case TypeToBuild.AutoSemaphore:
                    return Semaphore.SemaphoreType.Auto;
                case TypeToBuild.ShuntingSemaphore:
                    return Semaphore.SemaphoreType.Shunting;
                case TypeToBuild.ManualSemaphore:
                    return Semaphore.SemaphoreType.Manual;
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Clicking with the same type flips the direction at no cost. Clicking with a different
        /// type charges the full price of the new type; no refund is given for the old one. Either
        /// way the cell content is then set to match type and direction; for example, Manual facing
        /// West gives ManualSemaphoreWest.
        /// </summary>
        private void UpdateSemaphore(BoardSemaphore boardSemaphore, GridCell gridCell, Semaphore.SemaphoreType newType)
        {
            if (newType == boardSemaphore.Semaphore.Type)
            {
                boardSemaphore.Semaphore.Direction = boardSemaphore.Semaphore.Direction == RailroadDirection.East
                    ? RailroadDirection.West
                    : RailroadDirection.East;
            }
            else
            {
                // Returning here also skips the content update, so the cell shows the unchanged
                // semaphore.
                if (!CurrencyWallet.CanBuySemaphore(newType))
                {
                    ShowNoMoneyText(gridCell);
                    return;
                }

                int amount = CurrencyWallet.BuySemaphore(newType);
                ShowMoneyChange(gridCell, -amount);

                boardSemaphore.Semaphore.Type = newType;
                boardSemaphore.Refresh();
            }

            switch (newType)
            {
                case Semaphore.SemaphoreType.Auto:
                    gridCell.SetContent(boardSemaphore.Semaphore.Direction == RailroadDirection.East
                        ? GridCell.ContentType.AutoSemaphoreEast
                        : GridCell.ContentType.AutoSemaphoreWest);
                    break;
                case Semaphore.SemaphoreType.Manual:
                    gridCell.SetContent(boardSemaphore.Semaphore.Direction == RailroadDirection.East
                        ? GridCell.ContentType.ManualSemaphoreEast
                        : GridCell.ContentType.ManualSemaphoreWest);
                    break;
                case Semaphore.SemaphoreType.Shunting:
                    gridCell.SetContent(boardSemaphore.Semaphore.Direction == RailroadDirection.East
                        ? GridCell.ContentType.ShuntingSemaphoreEast
                        : GridCell.ContentType.ShuntingSemaphoreWest);
                    break;
            }
        }

        /// <summary>
        /// wasTemporary marks semaphores that BulldozeTrack inserted itself only to split a track.
        /// Those give no payout. Any other removal pays the amount returned by BulldozeSemaphore,
        /// shown as a positive change.
        /// </summary>
        private void RemoveSemaphore(GridCell gridCell, bool wasTemporary = false)
        {
            var semaphore = gridCell.GetBoardSemaphore();
            if (semaphore == null) throw new InvalidOperationException("No semaphore clicked when removing a semaphore.");
            GameBoard.RemoveSemaphore(semaphore);
            gridCell.SetContent(GridCell.ContentType.Null);

            if (!wasTemporary)
            {
                int amount = CurrencyWallet.BulldozeSemaphore(semaphore.Semaphore.Type);
                ShowMoneyChange(gridCell, amount);
            }
        }

        //
        //  Bulldozing
        //

        private void StartBulldoze(GridCell gridCell)
        {
            // Selects the cell, records it as the bulldoze origin and highlights every reachable
            // run end and the track cells along each run.
            Debug.LogFormat("Starting bulldoze: row={0} column={1}", gridCell.Row, gridCell.Column);
            gridCell.Select();
            bulldozeOrigin = gridCell;

            UpdatePossibleBulldozeTrackDestination(gridCell);
        }

        //
        //  Track building
        //

        private void StartTrack(GridCell gridCell)
        {
            // Takes a pooled BoardTrack, parents it to the board and binds a new Track model to
            // it. currentlyBuiltTrack starts at the clicked cell with one bendpoint.
            Debug.LogFormat("Starting track: row={0} column={1}", gridCell.Row, gridCell.Column);
            var newBoardTrack = BoardTrackPrefab.GetPooledInstance<BoardTrack>();
            newBoardTrack.transform.SetParent(GameBoard.transform);
            var newTrack = ScriptableObject.CreateInstance<Railroad.Track>();
            newTrack.InitTrack(newBoardTrack);

            gridCell.Select();
            currentlyBuiltTrack = new NewTrack(gridCell, newBoardTrack);

            var possibleDestinations = UpdatePossibleBuildDestination(gridCell);
            // No reachable destination shows "No money" and finishes at once. Because only one
            // bendpoint exists, FinishTrack just clears the pooled board track and registers
            // nothing.
            if (possibleDestinations == 0)
            {
                ShowNoMoneyText(gridCell);
                FinishTrack();
            }

            newTrack.Active = true;
        }

        /// <summary>
        /// The end of the previous segment becomes the new origin and a bendpoint. Destinations are
        /// then recomputed, limited by the segment's direction, and if none remain the track is
        /// finished and registered.
        /// </summary>
        private void ContinueTrack(GridCell gridCell, GridDirection direction)
        {
            currentlyBuiltTrack.Origin.RefreshColor();
            currentlyBuiltTrack.ContinueTrack(gridCell, direction);
            gridCell.Select();

            int possibleDestinations = UpdatePossibleBuildDestination(gridCell);
            if (possibleDestinations == 0)
            {
                FinishTrack();
            }
        }

        /// <summary>
        /// direction is the unit grid step from the origin toward the clicked cell.
        /// </summary>
        private void BuildTrack(GridCell gridCell)
        {
            Debug.LogFormat("Building track: row={0} column={1}", gridCell.Row, gridCell.Column);
            var direction = GetDirectionFromPoints(
                new Vector2(currentlyBuiltTrack.Origin.Column, currentlyBuiltTrack.Origin.Row),
                new Vector2(gridCell.Column, gridCell.Row));

            // finish is true when a track arriving from this direction would not end at the
            // clicked cell. In that case the build continues from that cell instead of ending.
            var finish = !gridCell.NewTrackEndsHere(direction);

            // Build track
            int crtRow = currentlyBuiltTrack.Origin.Row, crtColumn = currentlyBuiltTrack.Origin.Column, trackLength = 0;
            // Each step adds two half-connections: the outgoing side of one cell and the incoming
            // side of the next. The origin's incoming side is skipped. For example, origin column
            // 3 to column 6 going east is three steps, so trackLength is 6.
            while (true)
            {
                var buildCell = cells[crtRow][crtColumn];
                if (!buildCell.Equals(currentlyBuiltTrack.Origin))
                {
                    ++trackLength;
                    buildCell.AddConnection(GridCell.ConnectionType.Track, direction.Opposite());
                }

                if (gridCell.Equals(buildCell)) break;

                ++trackLength;
                buildCell.AddConnection(GridCell.ConnectionType.Track, direction);
                crtColumn += direction.Column;
                crtRow += direction.Row;
            }

            // Charges the same half-connection count that FindBuildDestinations used as the
            // multiplier for the price shown on the cell.
            int amount = CurrencyWallet.BuyTracks(trackLength);
            ShowMoneyChange(gridCell, -amount);
            // The stored direction limits the next segment through PossibleBuildDirection.
            currentlyBuiltTrack.Direction = direction;

            // The old highlights are cleared first, because ContinueTrack highlights the new set
            // at once.
            if (finish)
            {
                ClearDestinations();
                ContinueTrack(gridCell, direction);
            }
            else
            {
                // The clicked cell is added as the last bendpoint before FinishTrack registers the
                // track and attaches both its ends.
                currentlyBuiltTrack.FinishTrack(gridCell.GetPoint());
                FinishTrack();
                ClearDestinations();
                currentlyBuiltTrack = null;
            }
        }

        /// <summary>
        /// Called to end a track, whether or not any segment was built. A single bendpoint means
        /// nothing was built, so the pooled board track is cleared and no node is added.
        /// </summary>
        private void FinishTrack()
        {
            ClearDestinations();
            if (currentlyBuiltTrack.Bendpoints.Count == 1)
            {
                currentlyBuiltTrack.NewBoardTrack.Clear();
                currentlyBuiltTrack.Origin.RefreshColor();
                currentlyBuiltTrack = null;
            }
            else
            {
                // Otherwise the track node is registered and both ends are attached to whatever
                // already sits at those cells.
                GameController.NodeRepository.AddNode(currentlyBuiltTrack.NewBoardTrack.Track);
                Vector2 startPoint = currentlyBuiltTrack.Bendpoints.First();
                Vector2 endPoint = currentlyBuiltTrack.Bendpoints.Last();
                // The start is handled first. UpdateEndpoint may replace NewBoardTrack with a
                // joined track, so the end call works on the joined result.
                UpdateEndpoint(GetGridCell(startPoint));
                UpdateEndpoint(GetGridCell(endPoint));
                currentlyBuiltTrack.Origin.RefreshColor();
                var research = ResearchController.ResearchedValue(Game.ResearchController.Research.TrackSpeed);
                // The maximum speed is stored as the index of the researched track-speed value
                // within Connection.Speeds.
                var maxSpeedIdx = Connection.Speeds.IndexOf(research);
                currentlyBuiltTrack.NewBoardTrack.Track.MaxSpeedIdx = maxSpeedIdx;
                currentlyBuiltTrack = null;

                Debug.LogFormat("Nodes count: {0}", GameController.NodeRepository.GetNodes().Count);
            }
        }

        /// <summary>
        /// Attaches one end of the new track to the graph. At a semaphore, it connects the two
        /// nodes. At a cell with exactly two track connections, one of them from the new track, the
        /// new track and the other track are joined into one board track, which becomes
        /// NewBoardTrack. Otherwise, if no other track is at the cell, a track end is created; if
        /// another track passes through, it is connected through the existing switch there, or
        /// through a new hidden switch that splits that track.
        /// </summary>
        private void UpdateEndpoint(GridCell gridCell)
        {
            BoardTrack boardTrack;
            if (gridCell.IsSemaphore())
            {
                BoardSemaphore semaphore = gridCell.GetBoardSemaphore();
                Node.Connect(semaphore.Semaphore, currentlyBuiltTrack.NewBoardTrack.Track);
            }
            else if (gridCell.ConnectionsCount(GridCell.ConnectionType.Track) == 2)
            {
                BoardTrack otherBoardTrack = gridCell.GetBoardTrack(currentlyBuiltTrack.NewBoardTrack);
                var result = GameBoard.JoinTracks(currentlyBuiltTrack.NewBoardTrack, otherBoardTrack, gridCell.GetPoint());
                boardTrack = result.BoardTrack;

                currentlyBuiltTrack.NewBoardTrack = boardTrack;
            }
            else
            {
                boardTrack = gridCell.GetBoardTrack(currentlyBuiltTrack.NewBoardTrack);
                if (boardTrack == null)
                {
                    GameBoard.CreateTrackEnd(gridCell.GetPoint(), currentlyBuiltTrack.NewBoardTrack.Track);
                }
                else
                {
                    var boardSwitch = gridCell.GetBoardSwitch();
                    if (boardSwitch == null)
                    {
                        boardSwitch = GameBoard.SplitTrackWithSwitch(gridCell.GetPoint(), boardTrack).BoardSwitch;
                        boardSwitch.Hide();
                    }

                    Node.Connect(boardSwitch.Switch, currentlyBuiltTrack.NewBoardTrack.Track);
                }
            }
        }

        /// <summary>
        /// Clears the highlights and the selection of the origin. Callers check that bulldozeOrigin
        /// is set first.
        /// </summary>
        private void FinishBulldoze()
        {
            ClearDestinations();
            bulldozeOrigin.RefreshColor();
            bulldozeOrigin = null;
        }

        /// <summary>
        /// Returns the number of destinations highlighted, or 0 when no track is pending. Before
        /// the first segment Direction is Zero, so every possible track direction from the cell is
        /// tried. After that, only directions allowed by the last segment's PossibleBuildDirection
        /// are tried.
        /// </summary>
        private int UpdatePossibleBuildDestination(GridCell gridCell)
        {
            if (currentlyBuiltTrack == null) return 0;

            var newDestinations = new List<GridCell>();
            var possibleTrackDirections = gridCell.PossibleTrackDirections();
            foreach (var direction in possibleTrackDirections)
            {
                if (currentlyBuiltTrack.Direction.Equals(GridDirection.Zero) ||
                    currentlyBuiltTrack.Direction.PossibleBuildDirection().Contains(direction))
                {
                    newDestinations.AddRange(FindBuildDestinations(direction));
                }
            }

            foreach (var newDestination in newDestinations)
            {
                Highlight(newDestination);
            }

            return newDestinations.Count;
        }

        /// <summary>
        /// Follows each bulldozable direction along pure track cells, highlighting each one. At
        /// each cell it takes the first connected side in the fixed order E, Ne, Se, Nw, W, Sw, S,
        /// N, other than the side it came in by. BulldozeTrackCells uses the same order, so both
        /// walk the same path.
        /// </summary>
        private void UpdatePossibleBulldozeTrackDestination(GridCell gridCell)
        {
            gridCell.PossibleBulldozeDirections().ForEach(direction =>
            {
                var cell = gridCell.Move(direction);
                var prevDirection = direction.Opposite();
                while (cell.IsPureTrack())
                {
                    Highlight(cell);
                    if (!prevDirection.IsEast && cell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E))
                    {
                        cell = cell.Move(GridDirection.E);
                        prevDirection = GridDirection.W;
                    }
                    else if (!prevDirection.IsNorthEast && cell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne))
                    {
                        cell = cell.Move(GridDirection.Ne);
                        prevDirection = GridDirection.Sw;
                    }
                    else if (!prevDirection.IsSouthEast && cell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se))
                    {
                        cell = cell.Move(GridDirection.Se);
                        prevDirection = GridDirection.Nw;
                    }
                    else if (!prevDirection.IsNorthWest && cell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw))
                    {
                        cell = cell.Move(GridDirection.Nw);
                        prevDirection = GridDirection.Se;
                    }
                    else if (!prevDirection.IsWest && cell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W))
                    {
                        cell = cell.Move(GridDirection.W);
                        prevDirection = GridDirection.E;
                    }
                    else if (!prevDirection.IsSouthWest && cell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw))
                    {
                        cell = cell.Move(GridDirection.Sw);
                        prevDirection = GridDirection.Ne;
                    }
                    else if (!prevDirection.IsSouth && cell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S))
                    {
                        cell = cell.Move(GridDirection.S);
                        prevDirection = GridDirection.N;
                    }
                    else if (!prevDirection.IsNorth && cell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N))
                    {
                        cell = cell.Move(GridDirection.N);
                        prevDirection = GridDirection.S;
                    }
                    else
                        break;
                }

                if (!cell.IsSemaphore())
                {
                    // Only a semaphore or a switch that can be bulldozed ends a run. Any other end
                    // (platform, auto block, sink, dead end) stops this branch and is not
                    // highlighted.
                    if (!cell.CanBulldozeSwitch())
                    {
                        return;
                    }
                }

                // The run's end cell is highlighted along with the track cells, so it becomes a
                // valid destination.
                Highlight(cell);
            });
        }

        /// <summary>
        /// Walks recursively from currentCell in direction next until it reaches destination. It
        /// returns the number of half-connections removed, or 0 when the path leaves the
        /// highlighted cells, passes a switch other than the origin, or dead-ends. Removal happens
        /// only while unwinding, so a failed path removes nothing. For example, O→A→B→D going east:
        /// D gives 1, B adds 2 (total 3), A adds 2 (total 5), and the origin O adds only its
        /// outgoing side, for 6.
        /// </summary>
        private int BulldozeTrackCells(GridCell currentCell, GridCell destination, GridDirection next, GridDirection previous)
        {
            if (currentCell == destination)
            {
                currentCell.RemoveConnection(GridCell.ConnectionType.Track, previous.Opposite());
                return 1;
            }

            // A null next means the previous cell had no further connection, so the run ended
            // before reaching the destination.
            if (next == null) return 0;

            var nextCell = currentCell.Move(next);

            // The path may only pass through highlighted cells, the origin, or the destination
            // itself.
            if (!this.destinations.Contains(nextCell) &&
                nextCell != this.bulldozeOrigin &&
                nextCell != destination)
            {
                return 0;
            }

            // A switch met partway along the path stops the walk. Only the origin may be a switch.
            if (currentCell != this.bulldozeOrigin &&
                currentCell.IsSwitch())
            {
                return 0;
            }

            // stepTaken keeps the step just taken. next is reused for the following step, chosen in the
            // same order as the highlight walk.
            GridDirection stepTaken = next;
            if (!stepTaken.Opposite().IsEast && nextCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E))
            {
                next = GridDirection.E;
            }
            else if (!stepTaken.Opposite().IsNorthEast && nextCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne))
            {
                next = GridDirection.Ne;
            }
            else if (!stepTaken.Opposite().IsSouthEast && nextCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se))
            {
                next = GridDirection.Se;
            }
            else if (!stepTaken.Opposite().IsNorthWest && nextCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw))
            {
                next = GridDirection.Nw;
            }
            else if (!stepTaken.Opposite().IsWest && nextCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W))
            {
                next = GridDirection.W;
            }
            else if (!stepTaken.Opposite().IsSouthWest && nextCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw))
            {
                next = GridDirection.Sw;
            }
            else if (!stepTaken.Opposite().IsSouth && nextCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S))
            {
                next = GridDirection.S;
            }
            else if (!stepTaken.Opposite().IsNorth && nextCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N))
            {
                next = GridDirection.N;
            }
            else
            {
                next = null;
            }

            int result = BulldozeTrackCells(nextCell, destination, next, stepTaken);
            if (result > 0)
            {
                // Previous is Zero only at the origin, so the origin keeps every connection except
                // the one leading into the removed run.
                if (!previous.IsZero)
                {
                    currentCell.RemoveConnection(GridCell.ConnectionType.Track, previous.Opposite());
                    ++result;
                }

                currentCell.RemoveConnection(GridCell.ConnectionType.Track, stepTaken);
                ++result;
            }

            return result;
        }

        /// <summary>
        /// First removes the grid connections along the run and settles the money, then removes the
        /// matching part of the railroad graph. Each end is resolved to a semaphore or a switch. An
        /// end lying in the middle of a track gets a temporary manual semaphore, so the piece
        /// between the ends becomes a separate Track that can be removed whole.
        /// </summary>
        private void BulldozeTrack(GridCell gridCell)
        {
            Debug.LogFormat("Bulldoze: row={0} column={1}", gridCell.Row, gridCell.Column);

            var startPoint = bulldozeOrigin.GetPoint();
            var originGridCell = GetGridCell(startPoint);

            var endPoint = gridCell.GetPoint();
            var endGridCell = GetGridCell(endPoint);

            bool originIsTrack = originGridCell.IsPureTrack();
            bool endIsTrack = endGridCell.IsPureTrack();

            Semaphore originTrackSemaphore = null;
            Semaphore originTrackTempSemaphore = null;
            Switch originTrackSwitch = null;

            Semaphore destinationTrackSemaphore = null;
            Semaphore destinationTrackTempSemaphore = null;
            Switch destinationTrackSwitch = null;

            BoardTrack boardTrack;

            var possibleDestinations = new List<GridDirection>();

            // Find out all tracks going away from bulldoze origin
            if (bulldozeOrigin.HasConnection(GridCell.ConnectionType.Track, GridDirection.E)) possibleDestinations.Add(GridDirection.E);
            if (bulldozeOrigin.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne)) possibleDestinations.Add(GridDirection.Ne);
            if (bulldozeOrigin.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se)) possibleDestinations.Add(GridDirection.Se);
            if (bulldozeOrigin.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw)) possibleDestinations.Add(GridDirection.Nw);
            if (bulldozeOrigin.HasConnection(GridCell.ConnectionType.Track, GridDirection.W)) possibleDestinations.Add(GridDirection.W);
            if (bulldozeOrigin.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw)) possibleDestinations.Add(GridDirection.Sw);
            if (bulldozeOrigin.HasConnection(GridCell.ConnectionType.Track, GridDirection.N)) possibleDestinations.Add(GridDirection.N);
            if (bulldozeOrigin.HasConnection(GridCell.ConnectionType.Track, GridDirection.S)) possibleDestinations.Add(GridDirection.S);

            // Delete tracks and count them
            var removedHalfConnections = 0;
            // Directions that do not lead to the clicked cell return 0, so only the run that
            // reaches it is removed and counted.
            possibleDestinations.ForEach(direction =>
            {
                removedHalfConnections += BulldozeTrackCells(bulldozeOrigin, gridCell, direction, GridDirection.Zero);
            });

            // The amount returned for the removed half-connections is shown with its sign.
            int tracksBulldozeCost = CurrencyWallet.BulldozeTracks(removedHalfConnections);
            ShowMoneyChange(gridCell, tracksBulldozeCost);

            // If origin is in the middle of track, split it with semaphore
            if (originIsTrack)
            {
                boardTrack = originGridCell.GetBoardTrack();
                originTrackSemaphore = GameBoard.SplitTrackWithSemaphore(startPoint, boardTrack, Semaphore.SemaphoreType.Manual);
                originTrackTempSemaphore = originTrackSemaphore;
            }
            else if (originGridCell.IsSemaphore())
            {
                originTrackSemaphore = originGridCell.GetBoardSemaphore().Semaphore;
            }
            else // cell.IsSwitch()
            {
                originTrackSwitch = originGridCell.GetBoardSwitch().Switch;
            }

            if (endIsTrack)
            {
                // Select distinct semaphore board track
                if (originIsTrack && originTrackSemaphore != null)
                {
                    if (originTrackSemaphore.Connections.First() == null ||
                        GameBoard.GetTrackPointIndex(((Track) originTrackSemaphore.Connections.First()).BoardTrack, endPoint) == -1)
                    {
                        boardTrack = ((Track) originTrackSemaphore.Connections.Last()).BoardTrack;
                    }
                    else
                    {
                        boardTrack = ((Track) originTrackSemaphore.Connections.First()).BoardTrack;
                    }
                }
                else
                {
                    boardTrack = endGridCell.GetBoardTrack();
                }

                destinationTrackSemaphore = GameBoard.SplitTrackWithSemaphore(endPoint, boardTrack, Semaphore.SemaphoreType.Manual);
                destinationTrackTempSemaphore = destinationTrackSemaphore;
            }
            else if (endGridCell.IsSemaphore())
            {
                destinationTrackSemaphore = endGridCell.GetBoardSemaphore().Semaphore;
            }
            else // endGridCell.IsSwitch()
            {
                destinationTrackSwitch = endGridCell.GetBoardSwitch().Switch;
            }

            Track[] tracksToBeRemoved;

            // Each end is now a semaphore or a switch, which gives four pairings. Each is resolved
            // to the track or tracks the two nodes share.
            if (originTrackSemaphore != null && destinationTrackSemaphore != null)
            {
                tracksToBeRemoved = GetCommonTrack(originTrackSemaphore, destinationTrackSemaphore);
            }
            else if (originTrackSemaphore != null && destinationTrackSwitch != null)
            {
                tracksToBeRemoved = GetCommonTrack(originTrackSemaphore, destinationTrackSwitch);
            }
            else if (destinationTrackSemaphore != null && originTrackSwitch != null)
            {
                tracksToBeRemoved = GetCommonTrack(destinationTrackSemaphore, originTrackSwitch);
            }
            else if (originTrackSwitch != null && destinationTrackSwitch != null)
            {
                tracksToBeRemoved = GetCommonTrack(originTrackSwitch, destinationTrackSwitch);
            }
            else
            {
                throw new InvalidOperationException("This code should not happen.");
            }

            // remove track
            for (int i = 0; i < tracksToBeRemoved.Length; i++)
            {
                GameBoard.RemoveTrack(tracksToBeRemoved[i].BoardTrack);
            }

            // Remove semaphores and switches
            if (originIsTrack) RemoveSemaphore(originGridCell, originTrackTempSemaphore != null);
            if (endIsTrack) RemoveSemaphore(endGridCell, destinationTrackTempSemaphore != null);
            // Switch ends go through RemoveSwitch, which may join tracks back together or remove
            // further switches.
            if (originTrackSwitch != null) RemoveSwitch(originGridCell, originTrackSwitch.BoardSwitch);
            if (destinationTrackSwitch != null) RemoveSwitch(endGridCell, destinationTrackSwitch.BoardSwitch);

            FinishBulldoze();
        }

        /// <summary>
        /// Remove and switch subsequent switches together with the declining tracks away from it
        /// </summary>
        private void RemoveSwitch(GridCell gridCell, BoardSwitch boardSwitch)
        {
            // A Trivial switch is removed, and its first and last connected tracks are joined back
            // into one board track at the switch point.
            if (boardSwitch.Switch.Trivial)
            {
                var track1 = boardSwitch.Switch.Connections.First() as Track;
                var track2 = boardSwitch.Switch.Connections.Last() as Track;
                GameBoard.RemoveSwitch(boardSwitch);

                GameBoard.JoinTracks(track1.BoardTrack, track2.BoardTrack, boardSwitch.Point);
                return;
            }

            // For an Incomplete switch, each connected track loses the cell next to the switch.
            // Each connection also settles two half-connections of track money and clears the
            // neighbour's half-connection facing the switch.
            if (boardSwitch.Switch.Incomplete)
            {
                var tracks = new List<BoardTrack>();
                foreach (var connection in boardSwitch.Switch.Connections)
                {
                    var track = connection as Track;
                    var trackPoints = new List<Vector2>();
                    // Whether the switch point is this track's first point decides which end of
                    // the point list is replaced.
                    var atBeginning = track.BoardTrack.GridTrackPoints.IndexOf(boardSwitch.Point) == 0;

                    Vector2 neighbourPoint;
                    if (atBeginning)
                    {
                        neighbourPoint = track.BoardTrack.GridTrackPoints[1];
                    }
                    else
                    {
                        neighbourPoint = track.BoardTrack.GridTrackPoints[track.BoardTrack.GridTrackPoints.Count - 2];
                    }

                    var neighbourDirection = GetDirectionFromPoints(boardSwitch.Point, neighbourPoint);
                    var neighbourCell = gridCell.Move(neighbourDirection);

                    // A neighbour that is plain track lets the track be shortened in place so it
                    // ends at that neighbour. For example, with the switch at (0,0) and the next
                    // point at (3,0), the neighbour is (1,0), and the list starts (1,0),(3,0). Any
                    // other neighbour queues the whole track for removal.
                    if (neighbourCell.IsPureTrack())
                    {
                        if (atBeginning)
                        {
                            trackPoints.Add(neighbourCell.GetPoint());
                            trackPoints.AddRange(track.BoardTrack.GridTrackPoints.GetRange(1, track.BoardTrack.GridTrackPoints.Count - 1));
                        }
                        else
                        {
                            trackPoints.AddRange(track.BoardTrack.GridTrackPoints.GetRange(0, track.BoardTrack.GridTrackPoints.Count - 1));
                            trackPoints.Add(neighbourCell.GetPoint());
                        }

                        // The node is removed from the repository before its points change and
                        // added back after the board track is rebuilt.
                        GameController.NodeRepository.RemoveNode(track);
                        track.BoardTrack.InitTrack(trackPoints);
                        track.BoardTrack.Refresh();
                        GameController.NodeRepository.AddNode(track);
                    }
                    else
                    {
                        tracks.Add(track.BoardTrack);
                    }

                    int amount = CurrencyWallet.BulldozeTracks(2);
                    ShowMoneyChange(neighbourCell, amount);

                    neighbourCell.RemoveConnection(GridCell.ConnectionType.Track, neighbourDirection.Opposite());
                }

                // When a whole track is removed, a switch at its far end may become Incomplete or
                // Trivial. Such switches are collected here and removed recursively once this
                // switch is gone.
                var toDeleteSwitches = new List<Switch>();
                tracks.ForEach(boardTrack =>
                {
                    var neighbours = new Point[boardTrack.Track.EndPoints.Length];
                    boardTrack.Track.EndPoints.CopyTo(neighbours, 0);

                    GameBoard.RemoveTrack(boardTrack);

                    neighbours.ForEach(point =>
                    {
                        var nextSwitch = point as Switch;
                        if (nextSwitch != null && nextSwitch.BoardSwitch != boardSwitch)
                        {
                            if (nextSwitch.Incomplete || nextSwitch.Trivial)
                            {
                                toDeleteSwitches.Add(nextSwitch);
                            }
                        }
                    });
                });

                GameBoard.RemoveSwitch(boardSwitch);
                // Clears every track connection of the switch's own cell.
                gridCell.RemoveConnections(GridCell.ConnectionType.Track);

                toDeleteSwitches.ForEach(sw =>
                {
                    if (sw.BoardSwitch != boardSwitch)
                    {
                        RemoveSwitch(GetGridCell(sw.BoardSwitch.Point), sw.BoardSwitch);
                    }
                });
            }
        }

        /// <summary>
        /// Returns the track shared by the two nodes. If the first connection of the first is not
        /// one of the second's, it assumes the last connection.
        /// </summary>
        private static Track[] GetCommonTrack(Point semaphore, Point semaphore2)
        {
            Track track;

            // A missing first connection falls through to the last connection.
            if (semaphore.Connections.First() != null && semaphore2.Connections.Contains(semaphore.Connections.First()))
            {
                track = semaphore.Connections.First() as Track;
            }
            else
            {
                track = semaphore.Connections.Last() as Track;
            }

            return new[] {track};
        }

        /// <summary>
        /// Picks whichever of the semaphore's first or last tracks the switch also connects to. It
        /// throws when neither is connected to the switch.
        /// </summary>
        private static Track[] GetCommonTrack(Point semaphore, Switch switchNode)
        {
            Track track;

            if (switchNode.HasConnection(semaphore.Connections.First()))
            {
                track = semaphore.Connections.First() as Track;
            }
            else if (switchNode.HasConnection(semaphore.Connections.Last()))
            {
                track = semaphore.Connections.Last() as Track;
            }
            else
            {
                throw new InvalidOperationException("Given nodes are not connected.");
            }

            return new[] {track};
        }

        /// <summary>
        /// Returns every connection of switch1 that switch2 also has, cast to Track, so more than
        /// one shared track can be returned.
        /// </summary>
        private static Track[] GetCommonTrack(Switch switch1, Switch switch2)
        {
            return switch1.Connections.Where(switch2.HasConnection).Select(node => node as Track).ToArray();
        }

        //
        //  Utility methods
        //

        private IEnumerable<GridCell> FindBuildDestinations(GridDirection dir)
        {
            // Walks straight from the origin in dir. Each step adds 2 to multiplier, one
            // half-connection for each of the two cells a step joins. A cell is offered when a new
            // track can arrive there from dir.Opposite() and the wallet can pay for multiplier
            // half-connections, and its price is multiplier × TrackBuyUnitPrice; the third cell
            // out, for example, costs 6 units. The walk stops at the grid edge, at a cell where a
            // new track would end, or once the cost is unaffordable.
            int newDestRow = currentlyBuiltTrack.Origin.Row + dir.Row;
            int newDestColumn = currentlyBuiltTrack.Origin.Column + dir.Column;

            var newDestinations = new List<GridCell>();
            var multiplier = 0;
            while (newDestRow >= 0 && newDestColumn >= 0 && newDestRow < cells.Length && newDestColumn < cells[newDestRow].Length)
            {
                var cell = cells[newDestRow][newDestColumn];
                multiplier += 2;

                if (CanBuildNewTrackTo(cell, dir.Opposite()) && CurrencyWallet.CanBuyTracks(multiplier))
                {
                    newDestinations.Add(cell);
                    cell.SetPrice(multiplier * Score.CryptoCurrencyWallet.TrackBuyUnitPrice);
                }

                if (cell.NewTrackEndsHere(dir.Opposite()) || !CurrencyWallet.CanBuyTracks(multiplier)) break;

                newDestColumn += dir.Column;
                newDestRow += dir.Row;
            }

            return newDestinations;
        }

        public GridCell GetGridCell(int row, int column)
        {
            // Any row or column outside the grid gives the inactive voidCell instead of null. The
            // grid must be loaded, because cells is read.
            if (row < 0 || row >= cells.Length) return voidCell;
            if (column < 0 || column >= cells[row].Length) return voidCell;

            return cells[row][column];
        }

        public int RowsCount()
        {
            return cells.Length;
        }

        public int ColumnsCount()
        {
            // Takes the width of row 0, which matches every row after LoadLevel.
            return cells.Length == 0 ? 0 : cells[0].Length;
        }

        public GridCell GetGridCell(Vector2 point)
        {
            // x is the column and y is the row. The int cast truncates toward zero; for example,
            // (2.7, 1.2) maps to row 1, column 2.
            return GetGridCell((int) point.y, (int) point.x);
        }

        public void SetTypeToBuild(TypeToBuild type)
        {
            // Before switching tools, a pending track is finished, so any built segments are
            // registered, and a pending bulldoze is cancelled.
            if (typeToBuild == TypeToBuild.Track && currentlyBuiltTrack != null)
            {
                FinishTrack();
            }
            else if (typeToBuild == TypeToBuild.Bulldoze && bulldozeOrigin != null)
            {
                FinishBulldoze();
            }

            typeToBuild = type;
        }

        /// <summary>
        /// Ends only a pending track, keeping built segments. A pending bulldoze is left as it is.
        /// </summary>
        public void FinishBuild()
        {
            if (currentlyBuiltTrack != null)
            {
                FinishTrack();
            }
        }

        public List<GridCell> GetBuildDestinations()
        {
            // Returns a copy, so callers cannot change the internal set.
            return new List<GridCell>(destinations);
        }

        //
        //  Showing purchase text
        //

        public void ShowNoMoneyText(GridCell gridCell)
        {
            ScrollText.ShowText(ScrollTextPrefab, "No money", gridCell.GetPoint(), false);
        }

        public void ShowMoneyChange(GridCell gridCell, int amount)
        {
            // The format puts a sign on non-zero values and groups thousands: 1234 shows as
            // "+1,234", -50 as "-50", and 0 as "0".
            ScrollText.ShowText(ScrollTextPrefab, $"{amount:+#,##0;-#,##0;0}", gridCell.GetPoint(), false);
        }

        //
        //  Highlighting
        //

        private void Highlight(GridCell gridCell)
        {
            // Every highlighted cell is also recorded as a destination, which is how clicks and
            // mouse exits recognise it later.
            destinations.Add(gridCell);
            gridCell.PossibleBuild();
        }

        private void ClearDestinations()
        {
            destinations.ForEach(cell =>
            {
                cell.RefreshColor();
            });
            destinations.Clear();
        }

        /// <summary>
        /// Divides the offset by its absolute x, or by its absolute y when x is zero, and returns
        /// it as (row, column). For example, from (5,2) to (1,2) the offset is (-4,0), which gives
        /// row 0, column -1. Equal points log a warning and return Zero.
        /// </summary>
        private static GridDirection GetDirectionFromPoints(Vector2 start, Vector2 end)
        {
            var direction = end - start;

            if (direction.x > 0 || direction.x < 0)
            {
                direction /= Math.Abs(direction.x);
            }
            else if (direction.y > 0 || direction.y < 0)
            {
                direction /= Math.Abs(direction.y);
            }
            else
            {
                Debug.LogWarning("Zero direction");
                return GridDirection.Zero;
            }

            return new GridDirection(new[] {(int) direction.y, (int) direction.x});
        }
    }
}
