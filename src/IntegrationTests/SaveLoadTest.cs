/*
 * Saves and reloads game state through the base class's SaveLoad helper and checks that the board
 * is the same afterwards. Most tests either load a level file or build and bulldoze track with
 * simulated mouse clicks on grid cells. While they do, they keep a running expected node count in
 * nodesCount and compare it with NodeRepository before and after SaveLoad. Some tests then also
 * check that a chosen track is still active. A level whose SaveLoadPossible flag is false is
 * expected to make SaveLoad throw NotImplementedException. Click helpers are yielded, so the test
 * runner finishes each click coroutine before the next step starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Game;
using Game.Board.Build;
using Game.Railroad;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;

namespace IntegrationTests
{
    public class SaveLoadTest : BaseBuildTest
    {
        /// <summary>
        /// The static constructor runs once, before the fixture is first used, so "unitTest" is the
        /// configured level before any test here sets up its scene.
        /// </summary>
        static SaveLoadTest()
        {
            LevelConfiguration.CurrentLevel = "unitTest";
        }

        [SetUp]
        public new void Setup()
        {
            base.Setup();
        }

        [UnityTest]
        public IEnumerator TestSimpleLoad()
        {
            SetupScene();
            // A fresh scene of the configured level means the expected count starts at the base's
            // InitialNodesCount, and a plain save and reload must leave that count unchanged.
            nodesCount = InitialNodesCount;

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            SaveLoad();
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            yield return null;
        }

        [UnityTest]
        public IEnumerator LevelsSaveLoad()
        {
            SetupScene();
            
            // Failures are collected here instead of asserted per level, so one broken level does
            // not hide the results of the levels after it.
            bool allOk = true;

            List<string> levels = new List<string>
            {
                "tutorial1",
                "unitTest",
                "tutorial2",
                "trainMovementTest",
                "shuntingTest",
                "gameBoardTest",
                "debug"
            };

            foreach (var lvl in levels)
            {
                GameController.Current.LevelController.LoadLevelFromFile(lvl);
                try
                {
                    SaveLoad();
                    Debug.Log("Succeeded for " + lvl);
                }
                catch (AssertionException ex)
                {
                    
                    // An assertion failure raised inside SaveLoad is logged with the level name,
                    // and the loop goes on to the next level.
                    Debug.LogError($"Failed for {lvl}: {ex}");
                    allOk = false;
                }
                catch (NotImplementedException ex)
                {
                    // NotImplementedException counts as success only for a level that declares
                    // save/load impossible; for any other level it is a failure.
                    if(GameController.Current.LevelController.CurrentLevel.SaveLoadPossible){
                        Debug.LogError($"Failed for {lvl}: {ex}");
                        allOk = false;
                    }
                    else
                    {
                        Debug.Log("Succeeded for " + lvl);
                    }
                }
                yield return new WaitForEndOfFrame();
            }
            
            // Fails the test if any level failed, but only after every level in the list was tried
            // and logged.
            Assert.IsTrue(allOk);
            yield return null;
        }

        [UnityTest]
        public IEnumerator Tutorial1SaveLoad()
        {
            SetupScene();
            GameController.Current.LevelController.LoadLevelFromFile("tutorial1");
            // Precondition: tutorial1 must declare save/load impossible, and SaveLoad must then
            // throw NotImplementedException; if SaveLoad returns normally, the final assertion
            // fails.
            Assert.False(GameController.Current.LevelController.CurrentLevel.SaveLoadPossible);
            var notImplementedThrown = false;
            try
            {
                SaveLoad();
            }
            catch (NotImplementedException)
            {
                notImplementedThrown = true;
            }

            Assert.IsTrue(notImplementedThrown, "NotImplementedException not thrown");
            yield return null;
        }

        [UnityTest]
        public IEnumerator Tutorial2SaveLoad()
        {
            SetupScene();
            GameController.Current.LevelController.LoadLevelFromFile("tutorial2");
            // Same contract as the tutorial1 test, here for tutorial2.
            Assert.False(GameController.Current.LevelController.CurrentLevel.SaveLoadPossible);
            var notImplementedThrown = false;
            try
            {
                SaveLoad();
            }
            catch (NotImplementedException)
            {
                notImplementedThrown = true;
            }

            Assert.IsTrue(notImplementedThrown, "NotImplementedException not thrown");
            yield return null;
        }

        [UnityTest]
        public IEnumerator Level1SaveLoad()
        {
            SetupScene();
            GameController.Current.LevelController.LoadLevelFromFile("level1");
            // These per-level tests have no assertions of their own; they fail only through
            // exceptions or assertions raised inside SaveLoad for that level.
            SaveLoad();
            yield return null;
        }


        [UnityTest]
        public IEnumerator Level2SaveLoad()
        {
            SetupScene();
            GameController.Current.LevelController.LoadLevelFromFile("level2");
            SaveLoad();
            yield return null;
        }

        [UnityTest]
        public IEnumerator TrainmovementtestSaveLoad()
        {
            SetupScene();
            GameController.Current.LevelController.LoadLevelFromFile("trainMovementTest");
            SaveLoad();
            yield return null;
        }

        [UnityTest]
        public IEnumerator ShuntingtestSaveLoad()
        {
            SetupScene();
            GameController.Current.LevelController.LoadLevelFromFile("shuntingTest");
            SaveLoad();
            yield return null;
        }

        [UnityTest]
        public IEnumerator GameboardtestSaveLoad()
        {
            SetupScene();
            GameController.Current.LevelController.LoadLevelFromFile("gameBoardTest");
            SaveLoad();
            yield return null;
        }


        [UnityTest]
        public IEnumerator DebugSaveLoad()
        {
            SetupScene();
            GameController.Current.LevelController.LoadLevelFromFile("debug");
            SaveLoad();
            yield return null;
        }

        [UnityTest]
        public IEnumerator CampaignSaveLoad()
        {
            SetupScene();
            GameController.Current.LevelController.LoadLevelFromFile("campaign");
            SaveLoad();
            yield return null;
        }


        [UnityTest]
        public IEnumerator TestUnfinishedTrackLoad()
        {
            SetupScene();
            nodesCount = InitialNodesCount;

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            // Build mode with the track tool selected, so the left clicks below lay track.
            GameController.LevelController.SwitchToBuildMode();
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

            // These clicks lay an unfinished track from (3,5) toward (4,7). The test expects them
            // to add exactly three nodes, taking the count from InitialNodesCount to
            // InitialNodesCount + 3.
            yield return LeftClick(3, 5);

            yield return LeftClick(4, 6);
            yield return LeftClick(4, 7);

            yield return RightClick(0, 0); // reset build mode to None

            nodesCount += 3;

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            SaveLoad();
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            // Besides the count, the track at cell (4,6) must still be active after the reload,
            // which the node count alone would not show.
            Assert.IsTrue(GetBoardTrackFromGrid(4, 6).Track.Active);
            yield return null;
        }

        [UnityTest]
        public IEnumerator TestMultipleGridPointsLoad()
        {
            SetupScene();
            nodesCount = InitialNodesCount;

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            GameController.LevelController.SwitchToBuildMode();
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

            // Same sequence as the unfinished-track test with a fourth click at (4,8), yet the
            // expected count still rises by only three, so the extra grid point must not add a
            // node.
            yield return LeftClick(3, 5);

            yield return LeftClick(4, 6);
            yield return LeftClick(4, 7);
            yield return LeftClick(4, 8);

            yield return RightClick(0, 0); // reset build mode to None

            nodesCount += 3;

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            SaveLoad();
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            Assert.IsTrue(GetBoardTrackFromGrid(4, 6).Track.Active);
            yield return null;
        }

        [UnityTest]
        public IEnumerator CycleLoad()
        {
            SetupScene();

            nodesCount = InitialNodesCount;

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

            GameController.LevelController.SwitchToBuildMode();
            // Bulldozing between (3,10) and (3,11) is expected to leave exactly one more node than
            // before.
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);


            yield return LeftClick(3, 10);
            yield return LeftClick(3, 11);
            nodesCount++;
            // The semaphore is placed before the loop is closed; PlaceAndTestSemaphoreEast adds its
            // two nodes to the count.
            PlaceAndTestSemaphoreEast(3, 9);

            // With the semaphore in place, track is laid from (3,10) over (2,11), (1,11) and
            // (0,10) to (0,8). No increment follows, so these clicks must not change the node
            // count.
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

            yield return LeftClick(3, 10);
            yield return LeftClick(2, 11);
            yield return LeftClick(1, 11);
            yield return LeftClick(0, 10);

            yield return LeftClick(0, 8);

            yield return RightClick(0, 0); // reset build mode to None

            // The second semaphore adds its nodes inside the helper, so the assertion below
            // compares against both helper calls plus the one bulldoze node.
            PlaceAndTestSemaphoreEast(0, 9);

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

            SaveLoad();

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            // Cells (0,10) and (3,11) must both hold active track after the reload.
            Assert.IsTrue(GetBoardTrackFromGrid(0, 10).Track.Active);
            Assert.IsTrue(GetBoardTrackFromGrid(3, 11).Track.Active);


            yield return null;
        }

        [UnityTest]
        public IEnumerator TestJoinTracksNormalizing()
        {
            SetupScene();
            nodesCount = InitialNodesCount;

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            GameController.LevelController.SwitchToBuildMode();
            // Expected counts step by step: bulldozing (3,9)-(3,15) gives +1; track from (3,9) via
            // (1,11) and (1,13) back to (3,15) gives -1; track (2,14)-(5,14) gives +3; track
            // (3,15)-(4,14) gives +5; bulldozing that last piece gives -5. The end result is
            // InitialNodesCount + 3.
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);

            yield return LeftClick(3, 9);
            yield return LeftClick(3, 15);
            nodesCount++;

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

            yield return LeftClick(3, 9);
            yield return LeftClick(1, 11);
            yield return LeftClick(1, 13);
            yield return LeftClick(3, 15);
            nodesCount--;

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

            yield return LeftClick(2, 14);
            yield return LeftClick(5, 14);
            nodesCount += 3;

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

            yield return LeftClick(3, 15);
            yield return LeftClick(4, 14);
            nodesCount += 5;

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);

            yield return LeftClick(3, 15);
            yield return LeftClick(4, 14);
            // Bulldozing exactly the piece laid last must remove the same five nodes that it
            // added.
            nodesCount -= 5;

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

            SaveLoad();

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            Assert.IsTrue(GetBoardTrackFromGrid(2, 14).Track.Active);

            yield return null;
        }
    }
}
