using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Game;
using Game.Board;
using Game.Board.Build;
using Game.Railroad;
using Game.Schedule;
using IntegrationTests;
using JobTests;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;
using UnityEngine.UI;

namespace BoardRules
{
    /// <summary>Build-mode rules on a chosen level, driven through GameGrid's click handlers.</summary>
    public abstract class BoardRulesTest : BaseBuildTest
    {
        protected abstract string Level { get; }

        [SetUp]
        public new void Setup()
        {
            LevelConfiguration.CurrentLevel = Level;
            base.Setup();
        }

        protected override void SetupScene()
        {
            base.SetupScene();
            GameController.LevelController.Wallet.Enable();
            GameController.LevelController.Wallet.InitWallet(100000);
            GameController.LevelController.SwitchToBuildMode();
        }

        protected GridCell Cell(int row, int column) => GameController.GameGrid.GetGridCell(row, column);

        /// <summary>The only cell of the grid that shows this map character.</summary>
        protected GridCell CellOf(char symbol)
        {
            var grid = GameController.GameGrid;
            return Enumerable.Range(0, grid.RowsCount())
                .SelectMany(row => Enumerable.Range(0, grid.ColumnsCount()).Select(column => grid.GetGridCell(row, column)))
                .Single(cell => cell.Symbol == symbol);
        }

        protected void Click(GridCell cell) => GameController.GameGrid.CellMouseUpAsButton(cell);
    }

    public class BulldozeOnUnitTestLevel : BoardRulesTest
    {
        protected override string Level => "unitTest";

        /// <summary>
        /// A run is offered up to a semaphore, but not up to a platform, a sink or a dead end: those
        /// have no node to cut at, and clicking one must change nothing.
        /// </summary>
        [UnityTest]
        public IEnumerator BulldozeRunEndsOnlyAtNodes()
        {
            SetupScene();
            var grid = GameController.GameGrid;
            // A branch from (3,5) down to (2,6) leaves a dead end at (2,6).
            grid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
            yield return LeftClick(3, 5);
            yield return LeftClick(2, 6);
            yield return RightClick();
            TestCellConnectionCount(2, 6, 1);

            grid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
            // Row 3: "~-W1>---...---δ--<-C1->--α-~"; (3,23) lies between '<' (3,22) and platform 'C' (3,24).
            Click(Cell(3, 23));
            CollectionAssert.Contains(grid.GetBuildDestinations(), Cell(3, 22));
            TestDestinationNotPresent(3, 24);
            var nodes = NodeRepository.GetNodes().Count;
            var money = GameController.LevelController.Wallet.MoneyAmount;
            Click(Cell(3, 24));
            Assert.AreEqual(nodes, NodeRepository.GetNodes().Count);
            Assert.AreEqual(money, GameController.LevelController.Wallet.MoneyAmount);
            TestCellConnectionCount(3, 23, 2);
            yield return RightClick();

            // (3,31) lies between the switch 'α' (3,30) and the sink '~' (3,32).
            Click(Cell(3, 31));
            TestDestinationNotPresent(3, 32);
            yield return RightClick();

            // From the new switch at (3,5) the branch runs straight into the dead end.
            Click(Cell(3, 5));
            TestDestinationNotPresent(2, 6);
            yield return RightClick();
        }
    }

    public class BulldozeOnShuntingTestLevel : BoardRulesTest
    {
        protected override string Level => "shuntingTest";

        /// <summary>
        /// "(---)": the west semaphore '(' had no track on its west at load, so its east track was
        /// linked first; a track built west of it comes second. Bulldozing from the middle of the
        /// east track back to '(' must remove that piece, not the one on the other side of the cut.
        /// </summary>
        [UnityTest]
        public IEnumerator BulldozeToSemaphoreRemovesTheTrackBetween()
        {
            SetupScene();
            var grid = GameController.GameGrid;
            var west = CellOf('(');
            int row = west.Row, column = west.Column;

            grid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
            yield return LeftClick(row, column);
            yield return LeftClick(row, column - 2);
            Assert.IsNotNull(GetBoardTrackFromGrid(row, column - 1));

            grid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
            yield return LeftClick(row, column + 2);
            yield return LeftClick(row, column);
            yield return null;

            TestCellConnectionCount(row, column + 1, 0);
            Assert.IsNull(GetBoardTrackFromGrid(row, column + 1));
            // The rest of the east track and the track west of '(' stay.
            Assert.IsNotNull(GetBoardTrackFromGrid(row, column + 3));
            Assert.IsNotNull(GetBoardTrackFromGrid(row, column - 1));
            TestCellContent(row, column, GridCell.ContentType.ShuntingSemaphoreWest);
        }
    }

    public class BoardClearingTest : BoardRulesTest
    {
        protected override string Level => "unitTest";

        /// <summary>A restart replaces the station signs: the old sign objects go, not just their components.</summary>
        [UnityTest]
        public IEnumerator RestartLeavesOneSignPerStation()
        {
            SetupScene();
            int SignObjects() => GameController.GameBoard.GetComponentsInChildren<Image>(true)
                .Count(image => image.name.StartsWith("StationSign"));
            var signs = SignObjects();
            Assert.AreEqual(StationRepository.GetStationsCount(), signs);

            GameController.RestartLevel();
            yield return null;

            Assert.AreEqual(signs, SignObjects());
        }

        /// <summary>
        /// A floating text goes back to its pool at the end of its clip; shown again elsewhere it
        /// keeps its elevation instead of taking its previous row's y as one.
        /// </summary>
        [UnityTest]
        public IEnumerator ScrollTextIsReusedAtTheSameElevation()
        {
            SetupScene();
            var first = ScrollText.ShowText(GameController.ScrollTextPrefab, "+1", new Vector2(5, 3));
            var z = first.transform.localPosition.z;
            yield return new WaitForSeconds(3f);
            Assert.IsFalse(first.gameObject.activeSelf);

            var second = ScrollText.ShowText(GameController.ScrollTextPrefab, "+2", new Vector2(6, 2));
            Assert.AreSame(first, second);
            Assert.AreEqual(GameBoard.ScalePoint(new Vector2(6, 2), -z), second.transform.localPosition);
        }
    }

    public class DetailPanelTest : BoardRulesTest
    {
        protected override string Level => "unitTest";

        /// <summary>
        /// The "from ..." and "continues to ..." lines of a train's stop list name no station of the
        /// board; clicking them does nothing, as a line without a station does.
        /// </summary>
        [UnityTest]
        public IEnumerator ClickOnOriginAndContinuationLinesDoesNothing()
        {
            SetupScene();
            GameController.LevelController.SwitchFromBuildMode();
            var central = StationRepository.GetStationByName("Central");
            var scheduledTrain = new Game.Schedule.ScheduledTrainBuilder("Os 1", new TimeSpan(8, 30, 0), Game.Railroad.RailroadDirection.East)
                .Origin("Praha").WithStop(central, 1).Destination("Brno").HavingLocomotive().Build();
            GameController.DetailPanel.ShowTrain(scheduledTrain, false);
            yield return null;

            var lines = GameController.DetailPanel.TrainDetail.Destinations.GetComponentsInChildren<Game.Hud.Destination>();
            Assert.AreEqual(3, lines.Length);
            StringAssert.Contains("Praha", lines.First().Dest.text);
            StringAssert.Contains("Brno", lines.Last().Dest.text);
            lines.First().ClickButton.onClick.Invoke();
            lines.Last().ClickButton.onClick.Invoke();
            yield return null;
        }
    }

    public class TimelineTest : BoardRulesTest
    {
        protected override string Level => "unitTest";

        /// <summary>After midnight of the first game day the time labels still sit inside the timeline.</summary>
        [UnityTest]
        public IEnumerator TimeLabelsStayInPlaceAfterMidnight()
        {
            SetupScene();
            GameController.LevelController.SwitchFromBuildMode();
            var timeController = GameController.TimeController;
            typeof(Game.Time.TimeController).GetProperty("CurrentTime")
                .SetValue(timeController, new TimeSpan(1, 8, 0, 0));

            GameController.DetailPanel.ShowStation(StationRepository.GetStationByName("Central"), false);
            yield return null;

            var timeline = GameController.DetailPanel.StationDetail.Timeline;
            var shown = timeline.TimeLabels.Where(label => label.gameObject.activeSelf).ToList();
            Assert.IsNotEmpty(shown);
            Assert.That(shown.Select(label => label.rectTransform.anchoredPosition.x), Is.All.InRange(45f, 745f));
            CollectionAssert.Contains(shown.Select(label => label.text), "08:00");
        }
    }
    public class CampaignRestartTest : BoardRulesTest
    {
        protected override string Level => "campaign";

        /// <summary>A restart links the stations through the new board's auto blocks, not also the old ones.</summary>
        [UnityTest]
        public IEnumerator RestartLinksOnlyTheNewAutoBlocks()
        {
            SetupScene();
            List<AutoBlock> Linked() => GameController.GameBoard.StationsTopology.Nodes
                .SelectMany(node => node.Neighbours.Values).SelectMany(connection => connection.Values).Distinct().ToList();
            var count = Linked().Count;
            Assert.Positive(count);

            GameController.RestartLevel();
            yield return null;

            Assert.AreEqual(count, Linked().Count);
            Assert.IsTrue(Linked().All(autoBlock => autoBlock != null));
        }
    }

    public class TrainRunTest : PlayerTest
    {
        protected override string Level => "trainMovementTest";

        /// <summary>
        /// A locomotive with two cars runs east through the auto block and off the board. Just into
        /// the auto block, the cars are drawn behind what shows of the locomotive, not over it; with
        /// its head in the sink, a middle click still turns the train.
        /// </summary>
        [UnityTest]
        public IEnumerator ThroughTheAutoBlockIntoTheSink()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            yield return null;
            Assert.IsNotNull(GameController.Interlocking.CreatePath((Semaphore) NodeRepository.GetNodeByName("Node:Semaphore:6:3"),
                (Connection) NodeRepository.GetNodeByName("Node:AutoBlock:10:3"), false));
            Assert.IsNotNull(GameController.Interlocking.CreatePath((Semaphore) NodeRepository.GetNodeByName("Node:Semaphore:13:3"),
                (Connection) NodeRepository.GetNodeByName("Node:Track:2:15,3-20,3"), false));
            var schedule = new ScheduledTrainBuilder("Os 1000", TimeSpan.Zero, RailroadDirection.East)
                .WithPass(StationRepository.GetStationByName("Coach Yard"), 1).WithPass(StationRepository.GetStationByName("Central"), 1)
                .HavingLocomotive().HavingPassengerCars(2).Build();
            GameController.Timetable.AddTrain(schedule);
            yield return null;
            var train = GameController.TrainController.GetTrainBySchedule(schedule);

            yield return Until(() => train.Head is AutoBlock);
            var overlays = (List<BoardTrain.TrackOverlay>) typeof(BoardTrain)
                .GetField("previousTrackOverlays", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(train.BoardTrain);
            Assert.AreEqual(2, overlays.Count);
            Assert.AreEqual(overlays[0].Overlay.Last(), overlays[1].Overlay.First());

            yield return Until(() => train.OccupiedNodes.First() is Sink);
            yield return Click(train, 2);
            Assert.IsInstanceOf<Track>(train.Head);
        }

        /// <summary>
        /// A route through the vertical switch passes the row 3 signal from behind, which stands
        /// aside while the route is set; it still does after a save and load.
        /// </summary>
        [UnityTest]
        public IEnumerator LoadedRouteKeepsThePassedSignalAside()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            yield return null;
            Assert.IsNotNull(GameController.Interlocking.CreatePath((Semaphore) NodeRepository.GetNodeByName("Node:Semaphore:6:0"),
                (Connection) NodeRepository.GetNodeByName("Node:Track:2:1,3-6,3"), false));

            SaveLoad();

            Assert.IsFalse(((Semaphore) NodeRepository.GetNodeByName("Node:Semaphore:6:3")).IsActing);
        }
    }

    public class BoardCameraTest : PlayerTest
    {
        protected override string Level => "unitTest";

        /// <summary>
        /// Zoomed out to one pixel a track, the camera still snaps to whole pixels when the arrow keys
        /// move it up the board (x and y on the 8-pixel grid, 2 in); its depth stays as it is.
        /// </summary>
        [UnityTest]
        public IEnumerator ZoomOutAndPanUpSnapTheCamera()
        {
            SetupScene();
            yield return null;
            var z = Camera.main.transform.position.z;
            Input.SetAxis("Mouse ScrollWheel", -1);
            yield return null;
            Input.SetAxis("Mouse ScrollWheel", 0);
            Input.SetAxis("Vertical", 1);
            yield return null;
            Input.SetAxis("Vertical", 0);

            var position = Camera.main.transform.position;
            Assert.AreEqual(0f, (position.y - 2) % 8);
            Assert.AreEqual(z, position.z);
        }
    }
}
