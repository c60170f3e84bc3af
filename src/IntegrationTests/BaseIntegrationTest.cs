/*
 * Base for scene-based integration tests: SetUp loads the Main scene before each test. The
 * GameController and repository fields stay unset until SetupScene or SaveLoad looks them up.
 */
using NUnit.Framework;
using UnityEngine;
using UnityEngine.SceneManagement;
using Game;
using Game.Board;

namespace IntegrationTests
{
    public abstract class BaseIntegrationTest
    {
        protected GameController GameController;
        protected StationRepository StationRepository;
        protected NodeRepository NodeRepository;

        [SetUp]
        public void Setup()
        {
            SceneManager.LoadScene("Main");
        }

        protected virtual void SetupScene() {
            AssignRepositories();
        }

        protected void SaveLoad()
        {
            // Saves under the name unitTest, loads it back, then reads the references again so
            // they point at the objects present after loading.
            GameController.Save("unitTest", true);
            GameController.Load("unitTest");
            AssignRepositories();
        }

        protected BoardSemaphore GetBoardSemaphore(int row, int column) {
            // Board semaphores are found by object name, with the column before the row in the
            // path.
            var boardSemaphore = GameObject.Find("Game Board/Node:Semaphore:" + column + ":" + row).GetComponent<BoardSemaphore>();
            Assert.NotNull(boardSemaphore);
            return boardSemaphore;
        }

        private void AssignRepositories()
        {
            GameController = Object.FindObjectOfType<GameController>();
            NodeRepository = GameController.NodeRepository;
            StationRepository = GameController.StationRepository;
            Assert.IsNotNull(GameController);
        }

    }
}
