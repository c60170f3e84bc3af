/*
 * Loads a named level and hands the resulting board, stations and level rules to the other
 * controllers. LoadLevelFromFile clears any board left by an earlier level, parses the resource
 * through LevelData and fills the grid. LoadLevelCore then resets time, builds the board,
 * registers stations, builds the interlocking and picks the level definition by name. Once a
 * definition is set, LoadLevelFromFile chooses the scoring model, builds the timetable, starts the
 * level and raises "LevelStarted". Restart and next-level requests go back through
 * LoadLevelFromFile, while a saved controller reloads only through LoadLevelCore.
 */
using System;
using System.Linq;
using Game.Board;
using Game.Board.Build;
using Game.Level;
using Game.Railroad;
using Game.Schedule;
using Game.Score;
using Game.Time;
using Game.Train;
using InputControl;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Assertions;

namespace Game
{
    public class LevelController : MonoBehaviour
    {
        /// <summary>
        /// Stays null until LoadLevelCore matches a known level name, so every public entry point
        /// checks it before use.
        /// </summary>
        [CanBeNull]
        public LevelDefinition CurrentLevel { get; private set; }
       
        public GameBoard GameBoard;
        public GameBoardBuilder GameBoardBuilder;
        public GameController GameController;
        public TimeController TimeController;
        public TrainController TrainController;
        public GameGrid GameGrid;
        public Interlocking Interlocking;
        public DecreasingScore DecreasingScore;
        public CryptoCurrencyWallet Wallet;
        public Timetable Timetable;
        public InputController InputController;
        public CameraController CameraController;

        private void Awake()
        {
        }

        
        private void Start()
        {
            // The first load takes its level name from LevelConfiguration.CurrentLevel.
            LoadLevelFromFile(LevelConfiguration.CurrentLevel);
        }

        public LevelInstance LoadLevelFromFile(string levelName)
        {
            // On the very first load no level is set yet, so there is no earlier board to clear.
            if (CurrentLevel != null)
            {
                GameController.ClearBoard(false);
            }
            // Throws when the resource is missing, and in that case nothing below runs.
            var levelData = LevelData.LoadLevelResource(levelName);
            GameGrid.LoadLevel(levelData);
            var levelInstance = LoadLevelCore(levelName, levelData);
            // CurrentLevel is checked again here because LoadLevelCore has just assigned it from
            // the level name.
            if (CurrentLevel != null)
            {
                switch (CurrentLevel.ScoringModel)
                {
                    case ScoringModel.DECREASING_SCORE:
                        Wallet.Disable();
                        DecreasingScore.Enable();
                        // The start time is fixedTime truncated to whole seconds, so 12.7 becomes
                        // 12.
                        DecreasingScore.InitScore(CurrentLevel.InitialScore,(int) UnityEngine.Time.fixedTime);
                        break;
                    case ScoringModel.ECONOMY:
                        DecreasingScore.Disable();
                        Wallet.Enable();
                        Wallet.InitWallet(CurrentLevel.InitialScore);
                        break;
                    default:
                        DecreasingScore.Disable();
                        Wallet.Disable();
                        break;
                }

                // TrainController and Timetable both receive the same history. The timetable is
                // then rewound to the clock that LoadLevelCore reset.
                var trainHistory = CurrentLevel.CreateTimetable(levelInstance.Stations);
                Timetable.SetTrains(trainHistory);
                TrainController.InitTrainHistory(trainHistory);
                Timetable.RewindToTime(TimeController.CurrentTime);
                
                // Listeners get "LevelStarted" before the definition's own Start runs.
                EventManager.TriggerEvent("LevelStarted", CurrentLevel);
                CurrentLevel.Start();
            }
            return levelInstance;
        }

        /// <summary>
        /// Builds the board and level definition without touching scoring, the timetable or the
        /// grid, so SavedLevelController can reuse it.
        /// </summary>
        private LevelInstance LoadLevelCore(string levelName, LevelData levelData)
        {
            TimeController.ResetTime();

            var levelInstance = GameBoardBuilder.LoadBoardForLevel(levelData);

            GameController.StationRepository.SetStations(levelInstance.Stations);
            
            // The interlocking is built from the nodes NodeRepository holds at this point, which
            // is after the board has been built.
            new InterlockingBuilder().Build(Interlocking, GameController.NodeRepository.GetNodes());
            
            CameraController.ResetCamera();

            // Exact names are matched first. If no branch matches, CurrentLevel keeps whatever
            // value it already had.
            if (levelName == "tutorial1")
            {   
                CurrentLevel = new Tutorial1(GameController, this, Interlocking, GameController.NodeRepository, TimeController);
            }
            else if (levelName == "tutorial2")
            {   
                CurrentLevel = new Tutorial2(GameController, Timetable, GameController.NodeRepository, TimeController, levelInstance.Stations);
            }
            else if (levelName == "level1")
            {
                CurrentLevel = new Level1(GameController);
            }
            else if (levelName == "level2")
            {
                CurrentLevel = new Level2(GameController);
            }
            else if (levelName == "debug")
            {
                CurrentLevel = new DebugLevel(GameController);
            }
            else if (levelName == "campaign")
            {
                CurrentLevel = new Campaign(GameController);
            } 
            else if (levelName == "prague")
            {
                CurrentLevel = new PragueLevel(GameController);
            }
            else if (levelName.EndsWith("Test"))
            {
                CurrentLevel = new UnitTestLevel(GameController, levelName);
            }

            return levelInstance;
        }

        /// <summary>
        /// Raises "LevelCompleted" and then loads the following level. Names with no successor
        /// reload themselves, for example "level2" reloads "level2".
        /// </summary>
        public void LoadNextLevel()
        {
            if (CurrentLevel == null)
            {
                return;
            }
            EventManager.TriggerEvent("LevelCompleted", CurrentLevel);
            string nextLevel = "";
            switch (CurrentLevel.Name)
            {
                case "tutorial1":
                    nextLevel = "tutorial2";
                    break;
                case "tutorial2":
                    nextLevel = "level1";
                    break;
                case "level1":
                    nextLevel = "level2";
                    break;
                default:
                    nextLevel = CurrentLevel.Name;
                    break;
            }

            // nextLevel ends up empty only when CurrentLevel.Name is empty.
            if (nextLevel != "")
            {
                LoadLevelFromFile(nextLevel);
            }
        }

        /// <summary>
        /// Leaves build mode by deselecting switches, finishing and hiding the grid, and putting
        /// input and the camera back in routing mode. PossiblePaths is cleared first, and then the
        /// interlocking is rebuilt from the current node set so it matches the edited layout.
        /// </summary>
        public void SwitchFromBuildMode()
        {
            GameController.NodeRepository.GetNodes().OfType<Switch>().ForEach(switchNode => switchNode.BoardSwitch.Deselect());
            GameGrid.FinishBuild();
            GameGrid.Hide();
            InputController.RoutingMode();
            CameraController.ResetRaycast();

            Interlocking.PossiblePaths.Clear();
            new InterlockingBuilder().Build(Interlocking, GameController.NodeRepository.GetNodes());
        }

        /// <summary>
        /// Enters build mode by hiding switch markers and the detail panel, moving input and camera
        /// raycasts to the grid, and showing the grid.
        /// </summary>
        public void SwitchToBuildMode()
        {
            GameController.NodeRepository.GetNodes().OfType<Switch>().ForEach(switchNode => switchNode.BoardSwitch.Hide());
            GameController.HideDetailPanel();
            InputController.BuildMode();
            CameraController.SetRaycastForGrid();

            GameGrid.Show();
        }

        /// <summary>
        /// Raises "LevelFailed" and clears the GameBoard. LoadLevelFromFile then also calls
        /// GameController.ClearBoard(false), because CurrentLevel is still set.
        /// </summary>
        public void RestartLevel()
        {
            if (CurrentLevel == null)
            {
                return;
            }
            EventManager.TriggerEvent("LevelFailed", CurrentLevel);
            GameBoard.ClearBoard();
            LoadLevelFromFile(CurrentLevel.Name);
        }

        /// <summary>
        /// Saves only the level name and the wallet, not scoring or timetable state.
        /// </summary>
        [Serializable]
        public class SavedLevelController
        {
            private readonly string currentLevel;
            private readonly CryptoCurrencyWallet.SavedWallet savedWallet;

            public SavedLevelController(LevelController levelController)
            {
                // The name is null when no level was loaded.
                currentLevel = levelController.CurrentLevel?.Name;
                savedWallet = new CryptoCurrencyWallet.SavedWallet(levelController.Wallet);
            }


            /// <summary>
            /// Reloads through LoadLevelCore, so GameGrid.LoadLevel, scoring setup, timetable
            /// creation and "LevelStarted" are all skipped. The wallet is restored afterwards, once
            /// the board exists.
            /// </summary>
            public void Load(LevelController levelController)
            {
                var levelData = LevelData.LoadLevelResource(currentLevel);
                levelController.LoadLevelCore(currentLevel, levelData);
                savedWallet.Load(levelController.Wallet);
            }
        }
    }
}
