/*
 * Helpers for build-mode integration tests simulate clicks on grid cells through the GameGrid's
 * mouse-up handlers and place automatic semaphores. They also assert on track connections, cell
 * content, track ends, routing destinations and node counts. The click helpers are coroutines, so
 * tests must yield them, while the assert helpers read the grid at once.
 */
using Game;
using Game.Board;
using Game.Board.Build;
using Game.Railroad;
using NUnit.Framework;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace IntegrationTests
{
    public abstract class BaseBuildTest : BaseIntegrationTest
    {
        protected const int InitialNodesCount = 25;
        /// <summary>
        /// Expected node count. While it is 0, the semaphore helpers skip the node-count check;
        /// once a test sets it above 0, each placed semaphore raises it by 2.
        /// </summary>
        protected int nodesCount;

        protected IEnumerator LeftClick(int row, int column)
        {
            // The click is delivered only after the current frame ends, and only if the caller
            // yields this coroutine.
            yield return new WaitForEndOfFrame();
            GameController.GameGrid.CellMouseUpAsButton(GameController.GameGrid.GetGridCell(row, column));
        }

        /// <summary>
        /// Defaults to cell (0, 0). The economy tests call it with no arguments after their left
        /// clicks and before checking the wallet.
        /// </summary>
        protected IEnumerator RightClick(int row = 0, int column = 0)
        {
            yield return new WaitForEndOfFrame();
            GameController.GameGrid.CellMouseUpRightButton(GameController.GameGrid.GetGridCell(row, column));
        }

        protected void TestCellTrack(int row, int column, char c)
        {
            // A zero char means the cell must have no track connections. Any other char is looked
            // up in TrackDefinition.PossibleTracks for the expected connection value, such as '-'
            // for a plain straight cell.
            Assert.AreEqual(c == 0 ? 0 : TrackDefinition.PossibleTracks[c],
                GameController.GameGrid.GetGridCell(row, column).Connections[GridCell.ConnectionType.Track]);
        }

        protected void TestCellContent(int row, int column, GridCell.ContentType type)
        {
            Assert.AreEqual(type, GameController.GameGrid.GetGridCell(row, column).Content);
        }

        protected void TestCellHasConnection(int row, int column, GridDirection direction)
        {
            Assert.IsTrue(GameController.GameGrid.GetGridCell(row, column)
                .HasConnection(GridCell.ConnectionType.Track, direction));
        }

        protected void TestCellConnectionCount(int row, int column, int count)
        {
            Assert.AreEqual(count, GameController.GameGrid.GetGridCell(row, column)
                .ConnectionsCount(GridCell.ConnectionType.Track));
        }

        protected void TestCellHasOnlyConnection(int row, int column, GridDirection direction)
        {
            TestCellHasConnection(row, column, direction);
            TestCellConnectionCount(row, column, 1);
        }

        /// <summary>
        /// Checks that the cell is a track end: it has exactly one track connection, and that
        /// connection lies opposite to direction, so direction names the open side.
        /// </summary>
        protected void TestEndOfTrack(int row, int column, GridDirection direction)
        {
            var gridCell = GameController.GameGrid.GetGridCell(row, column);
            TestCellConnectionCount(row, column, 1);
            Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, direction.Opposite()));

            var boardTrack = GetBoardTrackFromGrid(row, column);
            // If the cell is the first of the board track's grid points, its end is EndPoints[0];
            // otherwise it is EndPoints[1].
            var point = gridCell.GetPoint() == boardTrack.GridTrackPoints.First()
                ? boardTrack.Track.EndPoints[0]
                : boardTrack.Track.EndPoints[1];
            Assert.IsNotNull(point);
            Assert.IsTrue(point is TrackEnd);
            Assert.IsTrue(point.Connections.Contains(boardTrack.Track));
        }

        protected void SelectSemaphoreAndTestDestinations(int row, int column, int expectedDestinationCount)
        {
            // Selects the semaphore's node, then compares the number of destinations the routing
            // controller reports.
            GameController.NodeSelected(GetBoardSemaphore(row, column).Semaphore);
            Assert.AreEqual(expectedDestinationCount,
                GameController.RoutingController.GetPossibleDestinations().Count);
        }

        protected void RouteToTrackAt(int row, int column)
        {
            GameController.ConnectionSelected(GetBoardTrackFromGrid(row, column).Track);
        }

        protected BoardTrack GetBoardTrackFromGrid(int row, int column)
        {
            return GameController.GameGrid.GetGridCell(row, column).GetBoardTrack();
        }

        /// <summary>
        /// Clicks once, synchronously and without a frame wait, and expects that click to give an
        /// east-facing semaphore.
        /// </summary>
        protected void PlaceAndTestSemaphoreEast(int row, int column) {
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);
            GameController.GameGrid.CellMouseUpAsButton(GameController.GameGrid.GetGridCell(row, column));
            Assert.AreEqual(GridCell.ContentType.AutoSemaphoreEast,
                GameController.GameGrid.GetGridCell(row, column).Content);
            if (nodesCount > 0)
            {
                nodesCount += 2;
                Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            }
        }

        protected void PlaceAndTestSemaphoreWest(int row, int column) {
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);
            GameController.GameGrid.CellMouseUpAsButton(GameController.GameGrid.GetGridCell(row, column));
            // The second click on the east semaphore just placed flips it to west, the same flip
            // that FlipSemaphoreIsFree checks.
            GameController.GameGrid.CellMouseUpAsButton(GameController.GameGrid.GetGridCell(row, column));
            Assert.AreEqual(GridCell.ContentType.AutoSemaphoreWest,
                GameController.GameGrid.GetGridCell(row, column).Content);
            if (nodesCount > 0)
            {
                nodesCount += 2;
                Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            }
        }

        protected void TestDestinationNotPresent(int row, int column)
        {
            CollectionAssert.DoesNotContain(GameController.GameGrid.GetBuildDestinations(), GameController.GameGrid.GetGridCell(row, column));
        }

        protected void SpawnTrain(int row, int column)
        {
            var sourceTrack = GetBoardTrackFromGrid(row, column);
            // Spawns a debug train on the Track of the board track in that cell.
            GameController.TrainController.SpawnDebugTrain(sourceTrack.Track);
        }
    }
}
