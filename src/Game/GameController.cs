/*
 * Acts as the scene's central controller, holding every game subsystem, exposing its instance
 * through Current and keeping the node, scheduled-train and station repositories as static fields.
 * It routes clicks according to CurrentGameMode. Each frame it updates the remaining-train count,
 * checks for game over and level completion, and autosaves. Saving snapshots the subsystems into a
 * SavedGame and writes it as a gzip-compressed binary stream. Loading clears the board, recreates
 * the repositories and restores the subsystems in a fixed order. Every mode switch clears the
 * selection before changing the mode and notifying the matching subsystem.
 */
using System.Runtime.Serialization.Formatters.Binary;
using Game.Hud;
using Game.Hud.Menu;
using InputControl;
using System;
using System.Linq;
using Game.Board;
using Game.Board.Build;
using Game.Contract;
using Game.Level;
using Game.Railroad;
using Game.Schedule;
using Game.Score;
using Game.Train;
using UnityEngine;

namespace Game
{
    public class GameController : MonoBehaviour
    {
        /// <summary>
        /// Static, so other classes such as Buying can reach the nodes without holding a
        /// controller. CreateRepositories replaces it with an empty instance in Awake and on every
        /// Load.
        /// </summary>
        public static NodeRepository NodeRepository;

        public static ScheduledTrainRepository ScheduledTrainRepository;

        public static StationRepository StationRepository;

        public GameBoard GameBoard;

        public BoardDialog BoardDialogPrefab;

        public DecreasingScore DecreasingScore;

        public ModalDialog ModalDialog;

        public LevelController LevelController;

        public Time.TimeController TimeController;

        public TrainController TrainController;

        public RoutingController RoutingController;

        public BuyController BuyController;

        public Interlocking Interlocking;

        public Timetable Timetable;

        public GameGrid GameGrid;

        public ContractController ContractController;

        public DetailPanel DetailPanel;

        public TimetableInfo TimetableInfo;

        public GameButtons GameButtons;

        public CameraController CameraController;

        public Board.Colors Colors;

        public AnalyticsController AnalyticsController;

        public ResearchController ResearchController;

        public ContractsPanel ContractsPanel;

        public InputController InputController;

        public AutomationController AutomationController;

        public ManualRoutingController ManualRoutingController;

        /// <summary>
        /// Read by ConnectionSelected to route clicks and by HideDetailPanel. It is set only in
        /// Awake and by the mode-switch methods.
        /// </summary>
        public GameMode CurrentGameMode { get; private set; }

        public Board.ScrollText ScrollTextPrefab;

        public MusicController MusicController;

        private BoardDialog boardDialog;

        private Action modalAction;

        /// <summary>
        /// Last snapshot written by a save with touchLastSave set. Autosaves leave it unchanged.
        /// </summary>
        private SavedGame lastSave = null;

        private static GameController current;

        /// <summary>
        /// Returns the instance found in Awake, logging a warning when none has been set.
        /// </summary>
        public static GameController Current
        {
            get
            {
                if (current)
                {
                    return current;
                }
                if (!current)
                {
                    Debug.LogWarning(
                        "There needs to be one active GameController script on a GameObject in your scene. This should be seen only in tests.");
                }
                return current;
            }
        }

        public enum GameMode
        {
            Routing,
            Building,
            Buying,
            Automation
        }

        /// <summary>
        /// Exception capture for crash reports is enabled only outside debug builds. The
        /// repositories are created here, and the GameController found in the scene becomes
        /// Current.
        /// </summary>
        void Awake()
        {
            UnityEngine.CrashReportHandler.CrashReportHandler.enableCaptureExceptions = !Debug.isDebugBuild;
            CurrentGameMode = GameMode.Routing;
            CreateRepositories();
            current = FindObjectOfType<GameController>();
        }

        /// <summary>
        /// Under the decreasing-score model the score is fed whole seconds of fixed time and
        /// checked for game over. A level that is not endless shows the next-level dialog once no
        /// trains remain to dispatch. Both checks repeat every frame for as long as their condition
        /// holds.
        /// </summary>
        void Update()
        {
            if (LevelController.CurrentLevel != null)
            {
                if (LevelController.CurrentLevel.ScoringModel == ScoringModel.DECREASING_SCORE)
                {
                    DecreasingScore.UpdateRealTime((int) UnityEngine.Time.fixedTime);
                    if (DecreasingScore.IsGameOver())
                    {
                        ShowGameOverDialog();
                    }
                }
            }

            var remainingTrains = TrainController.TrainsToDispatchCount();
            TimetableInfo.SetRemainingTrains(remainingTrains);
            if (LevelController.CurrentLevel != null &&
                !LevelController.CurrentLevel.IsEndless && remainingTrains == 0)
            {
                ShowNextLevelDialog();
            }

            Autosave();
        }

        /// <summary>
        /// Time.time in seconds that must pass before the next autosave. It starts at 0.
        /// </summary>
        double nextAutosave = 0;

        /// <summary>
        /// Does nothing until the next autosave time, or when the level forbids saving. The file
        /// name comes from game time, so at 1 day 2 hours 30 minutes the file is
        /// autosave_1d2h30.gd.gz. It is written without replacing lastSave.
        /// </summary>
        void Autosave()
        {
            if (UnityEngine.Time.time <= nextAutosave || !CanSaveLoad())
            {
                return;
            }
            nextAutosave = UnityEngine.Time.time + 300; // every 5 minutes

            Save(string.Format("autosave_{0}d{1}h{2}", TimeController.CurrentTime.Days,
                TimeController.CurrentTime.Hours, TimeController.CurrentTime.Minutes), false);
        }

        public void NodeSelected(Semaphore newSelectedSemaphore)
        {
            RoutingController.NodeSelectedForRoute(newSelectedSemaphore);
        }

        /// <summary>
        /// A connection click buys in buying mode, routes in routing and automation modes, and is
        /// ignored while building.
        /// </summary>
        public void ConnectionSelected(Connection connection)
        {
            switch (CurrentGameMode)
            {
                case GameMode.Routing:
                case GameMode.Automation:
                    RoutingController.NodeSelectedForRoute(connection);
                    break;
                case GameMode.Buying:
                    BuyController.BuyNode(connection, true);
                    break;
                case GameMode.Building:
                    // ignore clicks on connection in build mode
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Keeps one dialog instance under the board, creating it on first use and only updating it
        /// afterwards. HideBoardDialog destroys it, so the next call creates a fresh one.
        /// </summary>
        public void DisplayBoardDialog(Vector3 pointTo, string text)
        {
            if (boardDialog == null)
            {
                boardDialog = Instantiate(BoardDialogPrefab, GameBoard.transform, true);
            }
            boardDialog.UpdateContent(pointTo, text);
        }

        public void HideBoardDialog()
        {
            if (boardDialog != null)
            {
                Destroy(boardDialog.gameObject);
                boardDialog = null;
            }
        }

        /// <summary>
        /// Schedules the parameterless overload by name after millis converted to seconds, so 2500
        /// gives 2.5 s. Renaming that overload breaks the Invoke.
        /// </summary>
        public void ShowNextLevelDialog(long millis)
        {
            Invoke("ShowNextLevelDialog", millis / 1000f);
        }

        /// <summary>
        /// Confirming the dialog restarts the level. The text includes the score resume.
        /// </summary>
        public void ShowGameOverDialog()
        {
            ModalDialog.ShowModalDialog("Game Over", "Sorry, you have failed.\n\n" + DecreasingScore.Resume,
                LevelController.RestartLevel);
        }

        public void TrainCrashGameOver(string train1, string train2)
        {
            ModalDialog.ShowModalDialog("Game Over",
                "Trains " + train1 + " and " + train2 + " have crashed. Try again.\n", LevelController.RestartLevel);
        }

        /// <summary>
        /// Confirming the dialog loads the next level.
        /// </summary>
        public void ShowNextLevelDialog()
        {
            ModalDialog.ShowModalDialog("Great", "Good job!\n\n" + DecreasingScore.Resume, LevelController.LoadNextLevel);
        }

        public void ClearSelection(bool notify = false)
        {
            RoutingController.ClearSelection(notify);
        }

        /// <summary>
        /// The detail panel stays open in automation mode.
        /// </summary>
        public void HideDetailPanel()
        {
            if (CurrentGameMode == GameMode.Automation)
            {
                return;
            }
            DetailPanel.Hide();
        }

        /// <summary>
        /// False when no level is loaded or when the level disallows saving.
        /// </summary>
        public bool CanSaveLoad()
        {
            return LevelController.CurrentLevel?.SaveLoadPossible == true;
        }

        /// <summary>
        /// Writes a SavedGame through BinaryFormatter and GZip to
        /// persistentDataPath/&lt;saveName&gt;.gd.gz, overwriting any existing file. Closing the
        /// GZipStream in finally also closes the file stream it wraps. Every type reachable from
        /// SavedGame must be serializable.
        /// </summary>
        public void Save(string saveName = "savedGame", bool touchLastSave = true)
        {
            var formatter = new BinaryFormatter();

            System.IO.Stream stream = System.IO.File.Create(GetSaveName(saveName));
            stream = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Compress);
            try
            {
                var save = new SavedGame(this);
                formatter.Serialize(stream, save);
                if (touchLastSave)
                {
                    lastSave = save;
                }
            }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// The order matters here. The snapshot is deserialized first, so the board can be cleared
        /// while keeping the grid if the saved grid fits it. Fresh static repositories are then
        /// created, and only after that does save.Load fill them. A missing file makes
        /// File.OpenRead throw before anything is cleared.
        /// </summary>
        public void Load(string saveName = "savedGame")
        {
            var formatter = new BinaryFormatter();

            System.IO.Stream stream = System.IO.File.OpenRead(GetSaveName(saveName));

            stream = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress);
            try
            {
                var save = (SavedGame)formatter.Deserialize(stream);
                ClearBoard(save.GridReusable(GameGrid));
                CreateRepositories();
                save.Load(this);
            }
            finally
            {
                stream.Close();
            }
        }

        public static bool SaveGameExist(string saveName)
        {
            return System.IO.File.Exists(GetSaveName(saveName));
        }

        public static DateTime GetSaveGameTime(string saveName)
        {
            return System.IO.File.GetLastWriteTime(GetSaveName(saveName));
        }

        /// <summary>
        /// The name "savedGame" maps to savedGame.gd.gz inside Unity's persistentDataPath.
        /// </summary>
        static string GetSaveName(string saveName)
        {
            return System.IO.Path.Combine(Application.persistentDataPath, saveName + ".gd.gz");
        }

        public void LoadNextLevel()
        {
            LevelController.LoadNextLevel();
        }

        public void RestartLevel()
        {
            LevelController.RestartLevel();
        }

        /// <summary>
        /// Resets every subsystem to an empty board and returns time to normal speed. The static
        /// repositories use null-conditional calls because they may not exist yet. keepGrid lets
        /// Load keep a reusable grid.
        /// </summary>
        public void ClearBoard(bool keepGrid = false)
        {
            EventManager.ClearTransient();
            GameButtons.CloseAllPanels();
            TimeController.TimeNormal();
            ModalDialog.Disable();
            GameBoard.ClearBoard();
            RoutingController.Clear();
            TrainController.Clear();
            Interlocking.Clear();
            Timetable.Clear();
            Interlocking.Clear();
            NodeRepository?.Clear();
            ScheduledTrainRepository?.Clear();
            ContractController.Clear();
            StationRepository?.Clear();
            MusicController.Clear();
            ManualRoutingController.Clear();
            if (!keepGrid)
            {
                GameGrid.Clear();
            }
            HideDetailPanel();
            HideBoardDialog();
        }

        /// <summary>
        /// Each mode switch clears the selection first, so a selection made in one mode never
        /// carries into the next. It then sets CurrentGameMode and tells the matching subsystem.
        /// </summary>
        public void BuyModeOn()
        {
            ClearSelection();
            CurrentGameMode = GameMode.Buying;
            BuyController.SwitchToBuyMode();
        }

        public void BuyModeOff()
        {
            ClearSelection();
            CurrentGameMode = GameMode.Routing;
            BuyController.SwitchFromBuyMode();
        }

        public void BuildModeOn()
        {
            ClearSelection();
            CurrentGameMode = GameMode.Building;
            LevelController.SwitchToBuildMode();
        }

        public void BuildModeOff()
        {
            ClearSelection();
            CurrentGameMode = GameMode.Routing;
            LevelController.SwitchFromBuildMode();
        }

        public void AutomationModeOn(Automation.TrainAutomation trainAutomation)
        {
            ClearSelection();
            CurrentGameMode = GameMode.Automation;
            AutomationController.AutomationModeOn(trainAutomation);
        }

        /// <summary>
        /// Leaving automation also puts input back into routing mode.
        /// </summary>
        public void AutomationModeOff()
        {
            ClearSelection();
            CurrentGameMode = GameMode.Routing;
            InputController.RoutingMode();
            AutomationController.AutomationModeOff();
        }

        /// <summary>
        /// Together with OnAfterAssemblyReload, carries game state across a script reload by saving
        /// to "redeploy" and loading it back. This save also becomes lastSave.
        /// </summary>
        public void OnBeforeAssemblyReload()
        {
            Debug.Log("Before Assembly Reload");
            Save("redeploy");
            ClearBoard();
        }

        public void OnAfterAssemblyReload()
        {
            Load("redeploy");
            Debug.Log("After Assembly Reload");
        }

        /// <summary>
        /// Snapshot of the subsystems taken at construction. Each field is a nested saved type that
        /// restores its own subsystem.
        /// </summary>
        [Serializable]
        public class SavedGame
        {
            readonly Railroad.Interlocking.SavedInterlocking savedInterlocking;
            readonly TrainController.SavedTrainController savedTrainController;
            readonly LevelController.SavedLevelController savedLevelController;
            readonly ContractController.SavedContractController savedContractController;
            readonly Time.TimeController.SavedTimeController savedTimeController;
            readonly Timetable.SavedTimetable savedTimetable;
            readonly NodeRepository.SavedNodeRepository savedNodeRepository;
            readonly ManualRoutingController.SavedManualRoutingController savedManualRoutingController;
            readonly BuyController.SavedBuyController savedBuyController;
            readonly ScheduledTrainRepository.SavedScheduledTrainRepository savedSchedulerTrainRepository;
            readonly BoardCamera.SavedBoardCamera savedBoardCamera;
            readonly AnalyticsController.SavedAnalyticsController savedAnalyticsController;
            readonly ResearchController.SavedResearchController savedResearchController;
            readonly GameGrid.SavedGameGrid savedGameGrid;
            readonly SavedLevelDefinition savedLevelDefinition;

            /// <summary>
            /// Reads the controller's subsystems and the static node and scheduled-train
            /// repositories as they stand at this moment.
            /// </summary>
            public SavedGame(GameController gameController)
            {
                savedLevelDefinition = new SavedLevelDefinition(gameController.LevelController.CurrentLevel);
                savedInterlocking = new Railroad.Interlocking.SavedInterlocking(gameController.Interlocking);
                savedTrainController = new TrainController.SavedTrainController(gameController.TrainController);
                savedLevelController = new LevelController.SavedLevelController(gameController.LevelController);
                savedContractController = new ContractController.SavedContractController(gameController.ContractController);
                savedTimeController = new Time.TimeController.SavedTimeController(gameController.TimeController);
                savedTimetable = new Timetable.SavedTimetable(gameController.Timetable);
                savedNodeRepository = new NodeRepository.SavedNodeRepository(GameController.NodeRepository);
                savedManualRoutingController = new ManualRoutingController.SavedManualRoutingController(gameController.ManualRoutingController);
                savedBuyController = new BuyController.SavedBuyController(gameController.BuyController);
                savedSchedulerTrainRepository = new ScheduledTrainRepository.SavedScheduledTrainRepository(GameController.ScheduledTrainRepository);
                savedBoardCamera = new BoardCamera.SavedBoardCamera(gameController.CameraController.BoardCamera);
                savedAnalyticsController = new AnalyticsController.SavedAnalyticsController(gameController.AnalyticsController);
                savedResearchController = new ResearchController.SavedResearchController(gameController.ResearchController);
                savedGameGrid = new GameGrid.SavedGameGrid(gameController.GameGrid);
            }

            /// <summary>
            /// The restore order follows the dependencies visible in the arguments. The grid comes
            /// first, and the level controller is restored before the level definition applied to
            /// its CurrentLevel. Contracts come before the scheduled-train repository, and trains
            /// come before contract prototypes and active schedules. Reordering can make a step
            /// read state that has not been restored yet.
            /// </summary>
            public void Load(GameController gameController)
            {
                gameController.DetailPanel.Reset();
                savedGameGrid.Load(gameController.GameGrid);
                savedLevelController.Load(gameController.LevelController);
                savedLevelDefinition.Load(gameController.LevelController.CurrentLevel);
                savedInterlocking.Load(gameController.Interlocking);
                savedTimeController.Load(gameController.TimeController);
                savedContractController.Load(gameController.ContractController);
                savedSchedulerTrainRepository.Load(GameController.ScheduledTrainRepository, gameController.ContractController);
                savedTrainController.Load(gameController.TrainController);
                savedContractController.LoadPrototypes(gameController.ContractController, gameController.TrainController);
                savedContractController.LoadActiveSchedules(gameController.ContractController);
                savedTimetable.Load(gameController.Timetable);
                savedNodeRepository.Load(GameController.NodeRepository);
                savedManualRoutingController.Load(gameController.ManualRoutingController);
                savedBuyController.Load(gameController.BuyController);
                savedBoardCamera.Load(gameController.CameraController.BoardCamera);
                savedAnalyticsController.Load(gameController.AnalyticsController);
                savedResearchController.Load(gameController.ResearchController);
            }

            /// <summary>
            /// Lets Load decide whether ClearBoard may keep the current grid.
            /// </summary>
            public bool GridReusable(GameGrid gameGrid)
            {
                return savedGameGrid.CanReuse(gameGrid);
            }
        }

        /// <summary>
        /// Replaces the three static repositories with empty instances. Anything still holding the
        /// old instances keeps their contents.
        /// </summary>
        public static void CreateRepositories()
        {
            NodeRepository = new NodeRepository();
            ScheduledTrainRepository = new ScheduledTrainRepository();
            StationRepository = new StationRepository();
        }

        /// <summary>
        /// Marks the node active and refreshes its board node so the change shows immediately.
        /// </summary>
        public void ActiveNode(Node node)
        {
            node.Active = true;
            node.GetBoardNode().Refresh();
        }

        /// <summary>
        /// Takes the semaphore at EndPoints[1] when heading east, otherwise the one at
        /// EndPoints[0]. From it, picks the first reachable destination that is a track with
        /// shunting semaphores at both ends. The locomotive is spawned there facing the opposite
        /// direction. Returns null when that end has no semaphore or when no such track exists.
        /// </summary>
        public Train.Train SpawnFreeLocomotive(Track nextTo, RailroadDirection inDirection)
        {
            var nearSemaphore = inDirection == RailroadDirection.East
                ? nextTo.EndPoints[1] as Semaphore
                : nextTo.EndPoints[0] as Semaphore;
            if (nearSemaphore == null)
            {
                return null;
            }
            var unique = Interlocking.GetPossibleDestinations(nearSemaphore, false).OfType<Track>().FirstOrDefault(t =>
            {
                var source = t.EndPoints[0] as Semaphore;
                if (source == null || source.Type != Semaphore.SemaphoreType.Shunting)
                    return false;
                var dest = t.EndPoints[1] as Semaphore;
                if (dest == null || dest.Type != Semaphore.SemaphoreType.Shunting)
                    return false;
                return true;
            });
            if (unique == null)
            {
                Debug.Log("Unable to find unique shunting track for " + nextTo);
                return null;
            }
            return TrainController.SpawnFreeLocomotive(unique, inDirection.Opposite());
        }
    }
}
