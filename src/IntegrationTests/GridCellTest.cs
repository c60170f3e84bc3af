/*
 * Integration tests that edit single grid cells of the "gameBoardTest" level and check the cell's
 * track-connection bookkeeping and its building rules. Each test sets up the scene, activates the
 * board, takes cell (0, 0), checks that it has no track connections and then adds or removes
 * directions one at a time. After each change it asserts what the cell reports: which directions
 * are set, how many there are, whether a semaphore or new track may be built there, and which
 * directions new track could take. Some tests also set the cell's content, such as a semaphore,
 * platform or wall, because several rules depend on it.
 */
using Game;
using Game.Board.Build;
using NUnit.Framework;
using System;
using System.Linq;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.TestTools;
using Game.Board;
using static Game.Railroad.Semaphore;

namespace IntegrationTests
{
	public class GridCellTest : BaseBuildTest
	{
		/// <summary>
		/// The static constructor runs before the first instance is created, and so before any
		/// [SetUp] call, which puts the level name in place for the whole class.
		/// </summary>
		static GridCellTest()
		{
			LevelConfiguration.CurrentLevel = "gameBoardTest";
		}

		[SetUp]
		public new void Setup()
		{
			base.Setup();
		}
		[UnityTest]
		public System.Collections.IEnumerator TestAddConnection()
		{
			SetupScene();
			GameController.GameBoard.ActivateAll();

			// Every test first checks that cell (0, 0) has no track connections, because its
			// assertions count on starting from an empty cell.
			GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
			// Connections maps each connection type to a number that is 0 when no direction of
			// that type is set.
			Assert.AreEqual(0, gridCell.Connections[GridCell.ConnectionType.Track]);

			//E
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
			// Adding one direction sets only that one; the other seven grid directions stay unset.
			Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W));

			// Yielding null ends the coroutine after one frame, which is how each [UnityTest] here
			// finishes.
			yield return null;
		}
		[UnityTest]
		public System.Collections.IEnumerator TestRemoveConnection()
		{
			SetupScene();
			GameController.GameBoard.ActivateAll();

			GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
			Assert.AreEqual(0, gridCell.Connections[GridCell.ConnectionType.Track]);

			// Four directions are set: E and W form a straight line, and N and Nw add one upright
			// and one diagonal.
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.N);
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Nw);

			Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E));
			Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W));
			Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N));
			Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se));

			// Removing a direction clears only that direction; E, W and Nw remain.
			gridCell.RemoveConnection(GridCell.ConnectionType.Track, GridDirection.N);

			Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E));
			Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N));
			Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se));

			// After E goes, W and Nw are the only directions left.
			gridCell.RemoveConnection(GridCell.ConnectionType.Track, GridDirection.E);

			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E));
			Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N));
			Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se));

			// N is already cleared, so removing it a second time must leave the cell unchanged.
			gridCell.RemoveConnection(GridCell.ConnectionType.Track, GridDirection.N);

			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E));
			Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N));
			Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se));

			// Ne was never added, so removing it must also change nothing.
			gridCell.RemoveConnection(GridCell.ConnectionType.Track, GridDirection.Ne);

			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E));
			Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N));
			Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se));

			// After Nw goes, W is the only one of the four directions still set.
			gridCell.RemoveConnection(GridCell.ConnectionType.Track, GridDirection.Nw);

			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E));
			Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S));
			Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se));

			yield return null;
		}

		[UnityTest]
		public System.Collections.IEnumerator TestConnectionCount()
		{
			SetupScene();
			GameController.GameBoard.ActivateAll();

			GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
			// ConnectionsCount counts the distinct directions that are set, from 0 up to 8.
			Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

			// Each new direction raises the count by one.
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
			Assert.AreEqual(1, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
			Assert.AreEqual(2, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));
			// Adding W a second time leaves the count at 2, so a direction is counted once no
			// matter how often it is added.
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
			Assert.AreEqual(2, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Sw);
			Assert.AreEqual(3, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Nw);
			Assert.AreEqual(4, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.N);
			Assert.AreEqual(5, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Ne);
			Assert.AreEqual(6, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Se);
			Assert.AreEqual(7, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.S);
			// With all eight directions set, the count reaches 8.
			Assert.AreEqual(8, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

			yield return null;
		}
		[UnityTest]
		public System.Collections.IEnumerator TestCanBuildSemaphoreThere()
		{
			SetupScene();
			GameController.GameBoard.ActivateAll();

			GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
			Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

			//E
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
			// A manual semaphore is allowed on a cell with a single E connection, and also on the
			// straight E–W line.
			Assert.IsTrue(gridCell.CanBuildSemaphoreThere(SemaphoreType.Manual));
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
			Assert.IsTrue(gridCell.CanBuildSemaphoreThere(SemaphoreType.Manual));
			// With a third connection, Ne, the semaphore is refused.
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Ne);
			Assert.IsFalse(gridCell.CanBuildSemaphoreThere(SemaphoreType.Manual));

			// Writing 0 into the entry clears every track direction at once, giving the same empty
			// state the test began with.
			gridCell.Connections[GridCell.ConnectionType.Track] = 0;
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Ne);
			// A single diagonal Ne connection is refused, unlike the single E connection above.
			Assert.IsFalse(gridCell.CanBuildSemaphoreThere(SemaphoreType.Manual));
			// Content set to an auto semaphore also blocks a manual semaphore on the cell.
			gridCell.SetContent(GridCell.ContentType.AutoSemaphoreEast);
			Assert.IsFalse(gridCell.CanBuildSemaphoreThere(SemaphoreType.Manual));

			yield return null;
		}

		[UnityTest]
		public System.Collections.IEnumerator TestNewTrackEndsHere()
		{
			SetupScene();
			GameController.GameBoard.ActivateAll();

			GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
			Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

			//E
			gridCell.SetContent(GridCell.ContentType.AutoSemaphoreEast);
			// A cell whose content is an east auto semaphore counts as an end for new track from
			// E, even though it has no track connections.
			Assert.IsTrue(gridCell.NewTrackEndsHere(GridDirection.E));
			gridCell.SetContent(GridCell.ContentType.Null);
			// With no content and no connections the cell is not an end; adding an E connection
			// makes it one again.
			Assert.IsFalse(gridCell.NewTrackEndsHere(GridDirection.E));
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
			Assert.IsTrue(gridCell.NewTrackEndsHere(GridDirection.E));

			//NE
			gridCell = GameController.GameGrid.GetGridCell(3, 3);
			// Move returns the neighbouring cell in the given direction; walls are put north and
			// east of (3, 3), and the cell itself is emptied.
			gridCell.Move(GridDirection.N).SetContent(GridCell.ContentType.Wall);
			gridCell.Move(GridDirection.E).SetContent(GridCell.ContentType.Wall);
			gridCell.SetContent(GridCell.ContentType.Null);

			// With both the N and E neighbours walled, a Ne track is expected to end here; Se,
			// whose S neighbour this test leaves as it is, is not.
			Assert.IsTrue(gridCell.NewTrackEndsHere(GridDirection.Ne));
			Assert.IsFalse(gridCell.NewTrackEndsHere(GridDirection.Se));

			yield return null;
		}

		[UnityTest]
		public System.Collections.IEnumerator TestCanBuildNewTrackHere()
		{
			SetupScene();
			GameController.GameBoard.ActivateAll();

			GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
			Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

			//E
			Assert.IsTrue(gridCell.CanBuildNewTrackHere(GridDirection.E));
			// An empty cell accepts new track from E; once E is connected, E, S, Ne and Se are
			// refused, while W, Nw and Sw are still accepted.
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
			Assert.IsFalse(gridCell.CanBuildNewTrackHere(GridDirection.E));
			Assert.IsFalse(gridCell.CanBuildNewTrackHere(GridDirection.S));
			Assert.IsFalse(gridCell.CanBuildNewTrackHere(GridDirection.Ne));
			Assert.IsFalse(gridCell.CanBuildNewTrackHere(GridDirection.Se));
			Assert.IsTrue(gridCell.CanBuildNewTrackHere(GridDirection.W));
			Assert.IsTrue(gridCell.CanBuildNewTrackHere(GridDirection.Nw));
			Assert.IsTrue(gridCell.CanBuildNewTrackHere(GridDirection.Sw));

			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
			// With the straight E–W line in place, N is refused, but Ne, which was refused with E
			// alone, is now accepted.
			Assert.IsFalse(gridCell.CanBuildNewTrackHere(GridDirection.N));
			Assert.IsTrue(gridCell.CanBuildNewTrackHere(GridDirection.Ne));

			yield return null;
		}

		[UnityTest]
		public System.Collections.IEnumerator TestCanBuildNewTrackHereBetweenDiagonals()
		{
			SetupScene();
			GameController.GameBoard.ActivateAll();

			GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
			Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

			// E plus the two diagonals Nw and Sw that sit on either side of W.
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Nw);
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Sw);
			
			// W is refused even though W itself is not connected.
			Assert.IsFalse(gridCell.CanBuildNewTrackHere(GridDirection.W));

			yield return null;
		}

		[UnityTest]
		public System.Collections.IEnumerator TestCanBuildTrackFromThereFromSemaphore()
		{
			SetupScene();
			GameController.GameBoard.ActivateAll();


			GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
			// The cell holds an east shunting semaphore before any track is added.
			gridCell.SetContent(GridCell.ContentType.ShuntingSemaphoreEast);
			Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

			//E
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
			// With only E connected, track may still be built from the semaphore.
			Assert.IsTrue(gridCell.CanBuildTrackFromThere());

			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
			// Once W completes the E–W line through the semaphore, building from it is refused.
			Assert.IsFalse(gridCell.CanBuildTrackFromThere());

			yield return null;
		}
		[UnityTest]
		public System.Collections.IEnumerator TestCanBuildTrackFromThereFromSwitch()
		{
			SetupScene();
			GameController.GameBoard.ActivateAll();


			GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
			Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

			// A cell with no content and the straight E–W line allows building from it.
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
			Assert.IsTrue(gridCell.CanBuildTrackFromThere());

			// A third connection, Ne, branching off the line still allows building.
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Ne);
			Assert.IsTrue(gridCell.CanBuildTrackFromThere());

			// Adding Sw, opposite Ne, makes the cell refuse further building.
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Sw);
			Assert.IsFalse(gridCell.CanBuildTrackFromThere());

			yield return null;
		}
		[UnityTest]
		public System.Collections.IEnumerator TestCanBuildTrackFromThereFromSwitch2()
		{
			SetupScene();
			GameController.GameBoard.ActivateAll();

			GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
			Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
			Assert.IsTrue(gridCell.CanBuildTrackFromThere());

			// Same sequence as the previous test with the Nw/Se diagonal pair: Nw still allows
			// building, and Se then stops it.
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Nw);
			Assert.IsTrue(gridCell.CanBuildTrackFromThere());

			// Se completes the Nw–Se diagonal across the line, and building from the cell is
			// refused.
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Se);
			Assert.IsFalse(gridCell.CanBuildTrackFromThere());

			yield return null;
		}

		[UnityTest]
		public System.Collections.IEnumerator TestCanBuildTrackFromThereFromPlatform()
		{
			SetupScene();
			GameController.GameBoard.ActivateAll();

			GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
			// A platform cell refuses building from it in each case checked: zero, one (E) and two
			// (E–W) connections.
			gridCell.SetContent(GridCell.ContentType.Platform);
			Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));
			Assert.IsFalse(gridCell.CanBuildTrackFromThere());

			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
			Assert.IsFalse(gridCell.CanBuildTrackFromThere());

			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
			Assert.IsFalse(gridCell.CanBuildTrackFromThere());

			yield return null;
		}

		[UnityTest]
		public System.Collections.IEnumerator TestPossibleTrackDirectionsFromSemaphore()
		{
			SetupScene();
			GameController.GameBoard.ActivateAll();

			GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
			gridCell.SetContent(GridCell.ContentType.ShuntingSemaphoreEast);
			Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

			// An east shunting semaphore with no track offers 2 possible directions.
			var targets = gridCell.PossibleTrackDirections();
			Assert.AreEqual(2, targets.Count());
			gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);

			targets = gridCell.PossibleTrackDirections();
			// After E is connected, only 1 possible direction remains.
			Assert.AreEqual(1, targets.Count());
            yield return null;
		}
    }
}
