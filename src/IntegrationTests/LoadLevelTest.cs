/*
 * Loads several level files through the level controller and checks the station set of the
 * "unitTest" level, which must have exactly two stations keyed "Central" and "West End".
 */
using System.Collections;
using Game.Board.Build;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;

namespace IntegrationTests
{
    public class LoadLevelTest : BaseIntegrationTest
    {
        [UnityTest]
        public IEnumerator CreateLevel()
        {
            SetupScene();
            yield return new WaitForEndOfFrame();
            var level = GameController.LevelController.LoadLevelFromFile("unitTest");
            Assert.AreEqual(2, level.Stations.Count);
            CollectionAssert.Contains(level.Stations.Keys, "Central");
            CollectionAssert.Contains(level.Stations.Keys, "West End");

            // These loads have no assertions, so each one only has to finish without throwing;
            // "unitTest" is loaded again last, after the other levels.
            GameController.LevelController.LoadLevelFromFile("tutorial1");
            GameController.LevelController.LoadLevelFromFile("tutorial2");
            GameController.LevelController.LoadLevelFromFile("level1");
            GameController.LevelController.LoadLevelFromFile("campaign");
            GameController.LevelController.LoadLevelFromFile("debug");
            GameController.LevelController.LoadLevelFromFile("unitTest");
        }
    }
}
