/*
 * Integration tests that load the "gameBoardTest" level and check how the game board splits a
 * track with a semaphore or a switch, and how it joins the track again when the semaphore is
 * removed. Each test builds the scene, activates the board and checks the node count against the
 * repository. It then makes one board edit, updates the expected count and compares the tracks
 * found on either side of the edited cell. The expected count lives in the inherited nodesCount
 * field and is reset at the start of every test, so the tests do not depend on each other's order.
 */
using Game;
using Game.Board;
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
using static Game.Railroad.Semaphore;

namespace IntegrationTests
{
	public class GameBoardTest : BaseBuildTest
	{
		/// <summary>
		/// Node count of the test level before any edit; each split adds 2, so a split test expects
		/// 5 + 2 = 7 and a removal brings it back to 5.
		/// </summary>
		private const int InitialNodesCount = 5;

		[SetUp]
		public new void Setup()
		{
			// Set before base.Setup so that the base setup works with this level and not with
			// whatever level was current before.
			LevelConfiguration.CurrentLevel = "gameBoardTest";
			base.Setup();
		}

		[UnityTest]
		public System.Collections.IEnumerator SplitTrackHorizontalWithSemaphore()
		{
			SetupScene();
			GameController.GameBoard.ActivateAll();

			nodesCount = InitialNodesCount;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			// Going by the left and right pairs below, GetBoardTrackFromGrid takes the row first
			// and then the column, while the Vector2 gives x then y, so (3, 10) and Vector2(10, 3)
			// name the same cell.
			BoardTrack trackBefore = GetBoardTrackFromGrid(3, 10);
			GameController.GameBoard.SplitTrackWithSemaphore(new Vector2(10, 3), trackBefore, SemaphoreType.Auto);
			nodesCount += 2;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			BoardTrack trackLeft = GetBoardTrackFromGrid(3, 9);
			BoardTrack trackRight = GetBoardTrackFromGrid(3, 11);

			// Different tracks at columns 9 and 11 show that the split point at column 10 now
			// separates two tracks.
			Assert.AreNotEqual(trackLeft, trackRight);

			yield return null;
		}

		[UnityTest]
		public System.Collections.IEnumerator SplitTrackHorizontalWithSwitch()
		{
			SetupScene();
			GameController.GameBoard.ActivateAll();

			nodesCount = InitialNodesCount;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			BoardTrack trackBefore = GetBoardTrackFromGrid(3, 10);
			GameController.GameBoard.SplitTrackWithSwitch(new Vector2(10, 3), trackBefore);
			nodesCount += 2;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			BoardTrack trackLeft = GetBoardTrackFromGrid(3, 9);
			BoardTrack trackRight = GetBoardTrackFromGrid(3, 11);

			Assert.AreNotEqual(trackLeft, trackRight);

			yield return null;
		}

		[UnityTest]
		public System.Collections.IEnumerator SplitTrackVerticalWithSemaphore()
		{
			SetupScene();
			GameController.GameBoard.ActivateAll();

			nodesCount = InitialNodesCount;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			// Row comes first here, so (5, 18) and (7, 18) are the cells below and above the split
			// point at row 6.
			BoardTrack trackBefore = GetBoardTrackFromGrid(6, 18);
			GameController.GameBoard.SplitTrackWithSemaphore(new Vector2(18, 6), trackBefore, SemaphoreType.Auto);
			nodesCount += 2;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			BoardTrack trackBelow = GetBoardTrackFromGrid(5, 18);
			BoardTrack trackAbove = GetBoardTrackFromGrid(7, 18);

			Assert.AreNotEqual(trackBelow, trackAbove);

			yield return null;
		}

		[UnityTest]
		public System.Collections.IEnumerator RemoveSemaphore()
		{
			SetupScene();
			GameController.GameBoard.ActivateAll();

			nodesCount = InitialNodesCount;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			BoardTrack trackBefore = GetBoardTrackFromGrid(3, 10);
			GameController.GameBoard.SplitTrackWithSemaphore(new Vector2(10, 3), trackBefore, SemaphoreType.Auto);
			nodesCount += 2;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			// The semaphore is looked up at the same cell where the split was made, and removing
			// it takes away the 2 nodes the split added.
			GameController.GameBoard.RemoveSemaphore(GetBoardSemaphore(3, 10));
			nodesCount -= 2;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			// The same track on each side shows the split track was joined again at (3, 10).
			BoardTrack trackLeft = GetBoardTrackFromGrid(3, 9);
			BoardTrack trackRight = GetBoardTrackFromGrid(3, 11);

			Assert.AreEqual(trackLeft, trackRight);

			yield return null;
		}
	}
}
