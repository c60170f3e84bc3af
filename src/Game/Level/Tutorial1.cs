/*
 * Runs the first tutorial as a chain of event handlers. Start shows a welcome modal, reserves an
 * opening route and listens for a train stopping at a semaphore. Once each handler gets its
 * expected event, it removes itself, sets time back to normal speed, points a board dialog at the
 * next node and subscribes the next handler. The step field records the current stage, and most
 * handlers check it before advancing. The welcome modal can skip to level1, the last handler loads
 * the next level, and CreateTimetable supplies the single train the tutorial follows.
 */
using System;
using System.Collections.Generic;
using Game.Board;
using Game.Hud;
using Game.Railroad;
using Game.Schedule;
using Game.Time;

namespace Game.Level
{
    public class Tutorial1 : LevelDefinition
    {
        private readonly GameController gameController;
        private readonly LevelController levelController;
        private readonly Interlocking interlocking;
        private readonly NodeRepository nodeRepository;
        private readonly TimeController timeController;
        public string Name => "tutorial1";

        /// <summary>
        /// Current stage name, compared by the handlers that guard on it, so an event arriving in
        /// the wrong stage is ignored. It moves through "stopAtSemaphore", "selectTrack",
        /// "switchNote", "delete1", "createC2E1", "deleted", "createE1C1" and "deleteE1C1".
        /// </summary>
        private string step = "";

        public bool IsEndless => true;
        public bool IsBuildingEnabled => false;
        public ScoringModel ScoringModel => ScoringModel.NONE;
        public bool ContractsEnabled => false;
        public bool ConfirmEachContract => false;
        public bool SaveLoadPossible => false;
        /// <summary>
        /// ScoringModel is NONE, so reading this score throws instead of returning a value.
        /// </summary>
        public int InitialScore => throw new System.NotImplementedException("LevelInstance not scored");

        public Tutorial1(GameController gameController, LevelController levelController, Interlocking interlocking, NodeRepository nodeRepository, TimeController timeController)
        {
            this.gameController = gameController;
            this.levelController = levelController;
            this.interlocking = interlocking;
            this.nodeRepository = nodeRepository;
            this.timeController = timeController;
        }

        /// <summary>
        /// Builds the first stage: the board is fully activated and the modal is shown, then the
        /// route and the listener are set up in the same call.
        /// </summary>
        public void Start()
        {
            gameController.GameBoard.ActivateAll();

            // Continue passes no callback, while "Skip tutorial" runs LoadLevel1.
            gameController.ModalDialog.ShowModalDialog(
                "Welcome",
                "Welcome to RailRoute concept preview.\n" +
                "\n" +
                "You are a railroad traffic dispatcher. You work on a railroad scheme comprising tracks and semaphores. Your responsibility is to route trains to reach their destinations on time.\n"+
                "\n" +
                "Move with 'W', 'S' 'A', 'D' and zoom with mouse wheel.\n" +
                "\n" +
                "Buttons '>' / '>>' / '>>>' in upper right corner control the speed of time, keys '1', '2' and '3' cycles through them.\n" +
                "\n" +
                ".",
                "Continue",
                null,
                "Skip tutorial",
                LoadLevel1,
                true);

            Node semaphore1 = nodeRepository.GetNodeByName("Node:Semaphore:4:3");
            Node track1 = nodeRepository.GetNodeByName("Node:Track:2:13,3-18,3");
            // Reserves a route from this semaphore to the track before the player does anything,
            // so the first train has a path to run on while the player just watches.
            interlocking.CreatePath((Semaphore)semaphore1, (Connection)track1, false);

            gameController.DisplayBoardDialog(semaphore1.GetBoardNode().GetPosition(),
                "This is a semaphore acting in eastward direction. " +
                "Train runs until semaphores in its direction are green and route is reserved (tracks have green color).\n" +
                "\n" +
                "Fast-fast forward (key '3') until the train stops at the next semaphore!");

            // The listener and the step value are set together, so the first handler's step check
            // passes when the train stops.
            EventManager.StartListening("trainStoppedAtSemaphore", trainStoppedAtSemaphore);
            this.step = "stopAtSemaphore";
        }

        /// <summary>
        /// SaveLoadPossible is false, so saving is not offered and this throws if called.
        /// </summary>
        public LevelDefinitionState Save()
        {
            throw new System.NotImplementedException();
        }

        public void Load(LevelDefinitionState state)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Removes the first-stage listener before leaving for level1, so this tutorial stops
        /// reacting to train stops.
        /// </summary>
        private void LoadLevel1()
        {
            EventManager.StopListening("trainStoppedAtSemaphore", trainStoppedAtSemaphore);
            levelController.LoadLevelFromFile("level1");
        }

        /// <summary>
        /// Resets time because the player was told to fast-forward. The listener is removed before
        /// the next stage starts listening for node clicks.
        /// </summary>
        private void trainStoppedAtSemaphore(object[] args)
        {
            if (step == "stopAtSemaphore")
            {
                timeController.TimeNormal();
                EventManager.StopListening("trainStoppedAtSemaphore", trainStoppedAtSemaphore);

                Node semaphore = nodeRepository.GetNodeByName("Node:Semaphore:18:3");

                gameController.DisplayBoardDialog(semaphore.GetBoardNode().GetPosition(),
                    "To create next part of the route, click this semaphore first!");

                this.step = "selectTrack";
                EventManager.StartListening("nodeClicked", nodeClicked);
            }
        }

        /// <summary>
        /// args[0] is the clicked Node. Only a click on the named semaphore in the "selectTrack"
        /// stage advances, and other clicks leave the listener in place.
        /// </summary>
        private void nodeClicked(object[] args)
        {
            var clickedNode = (Node)args[0];

            if (step == "selectTrack" && clickedNode.Name == "Node:Semaphore:18:3")
            {
                timeController.TimeNormal();
                Node track = nodeRepository.GetNodeByName("Node:Track:2:28,3-33,3");

                gameController.DisplayBoardDialog(track.GetBoardNode().GetPosition(),
                    "You can see one possible destination being highlighted.\n" +
                    "\n" +
                    "Click this track to finish the route!");

                this.step = "switchNote";
                EventManager.StopListening("nodeClicked", nodeClicked);
                // From here progress is detected by the path being created rather than by clicks,
                // so the click listener is dropped first.
                EventManager.StartListening("pathCreated", pathCreated);
            }
        }

        /// <summary>
        /// Accepts a new path only if its Route holds both the semaphore the player clicked and the
        /// target track. Any other path leaves this listener subscribed.
        /// </summary>
        private void pathCreated(object[] args)
        {
            List<Node> nodes = ((Path)args[0]).Route;
            if (step == "switchNote" &&
                nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:18:3")) &&
                nodes.Contains(nodeRepository.GetNodeByName("Node:Track:2:28,3-33,3")))
            {
                timeController.TimeNormal();
                EventManager.StopListening("pathCreated", pathCreated);
                Node track = nodeRepository.GetNodeByName("Node:Track:2:28,3-33,3");

                gameController.DisplayBoardDialog(track.GetBoardNode().GetPosition(),
                    "Great! You created the route, the semaphore is green and the train is moving on again. " +
                    "Note that you do not have to operate switches - they are set automatically.\n" +
                    "\n" +
                    "Wait until the train leaves the board!");

                this.step = "delete1";
                EventManager.StartListening("trainDisposed", trainDisposed);
            }
        }

        /// <summary>
        /// Has no step check: the first train disposal advances the stage, and the timetable holds
        /// just one train.
        /// </summary>
        private void trainDisposed(object[] args)
        {
            timeController.TimeNormal();
            EventManager.StopListening("trainDisposed", trainDisposed);

            Node semaphore = nodeRepository.GetNodeByName("Node:Semaphore:18:2");

            gameController.DisplayBoardDialog(semaphore.GetBoardNode().GetPosition(),
                "Create route from Central platform #2 to East End platform #1!");

            this.step = "createC2E1";
            EventManager.StartListening("pathCreated", createdC2E1);
        }

        /// <summary>
        /// Requires a path containing the exit semaphore and the track named in the condition. The
        /// next stage then builds its own routes.
        /// </summary>
        private void createdC2E1(object[] args)
        {
            List<Node> nodes = ((Path)args[0]).Route;
            Node exitSemaphore = nodeRepository.GetNodeByName("Node:Semaphore:18:2");
            if (step == "createC2E1" &&
                nodes.Contains(exitSemaphore) &&
                nodes.Contains(nodeRepository.GetNodeByName("Node:Track:2:28,3-33,3")))
            {
                timeController.TimeNormal();
                EventManager.StopListening("pathCreated", createdC2E1);

                // Creates two more connected sections, semaphore 4:3 to one track and semaphore
                // 18:2 to another, so the player has a two-section route to delete by
                // right-clicks.
                Node semaphore1 = nodeRepository.GetNodeByName("Node:Semaphore:4:3");
                Node track1 = nodeRepository.GetNodeByName("Node:Track:2:13,2-18,2");
                interlocking.CreatePath((Semaphore)semaphore1, (Connection)track1, false);
                Node semaphore2 = nodeRepository.GetNodeByName("Node:Semaphore:18:2");
                Node track2 = nodeRepository.GetNodeByName("Node:Track:2:28,2-33,2");
                interlocking.CreatePath((Semaphore)semaphore2, (Connection)track2, false);

                Node node = nodeRepository.GetNodeByName("Node:Semaphore:4:3");
                gameController.DisplayBoardDialog(node.GetBoardNode().GetPosition(),
                    "Assume this route was created by mistake and you want to delete it.\n" +
                    "\n" +
                    "Right-click this semaphore to delete first section of the route");

                // step stays "createC2E1" here; deletedW1C2 matches on the node name only.
                EventManager.StartListening("nodeRightClicked", deletedW1C2);
            }
        }

        /// <summary>
        /// Any right-click on semaphore 4:3 advances, whatever the stage, and other right-clicks
        /// are ignored.
        /// </summary>
        private void deletedW1C2(object[] args)
        {
            var node = (Node)args[0];

            if (node.Name == "Node:Semaphore:4:3")
            {
                EventManager.StopListening("nodeRightClicked", deletedW1C2);
                timeController.TimeNormal();

                Node semaphore = nodeRepository.GetNodeByName("Node:Semaphore:18:2");

                gameController.DisplayBoardDialog(semaphore.GetBoardNode().GetPosition(),
                    "Well, first section of the route is deleted. Right-click always deletes subsequent section of the route.\n" +
                    "\n" +
                    "Right-click this semaphore to delete rest of the route!");

                this.step = "deleted";
                // The handler for the second deletion also checks only the node name, although
                // step is now "deleted".
                EventManager.StartListening("nodeRightClicked", deletedC2E2);
            }
        }

        private void deletedC2E2(object[] args)
        {
            var node = (Node)args[0];

            if (node.Name == "Node:Semaphore:18:2")
            {
                timeController.TimeNormal();
                EventManager.StopListening("nodeRightClicked", deletedC2E2);

                gameController.DisplayBoardDialog(nodeRepository.GetNodeByName("Node:Track:2:28,3-33,3").GetBoardNode().GetPosition(),
                    "Create route from East End platform #1 to Central platform #1!");

                this.step = "createE1C1";
                EventManager.StartListening("pathCreated", createdE1C1);
            }
        }

        /// <summary>
        /// Accepts a path only if it holds both semaphore 28:3 and track 13,3-18,3.
        /// </summary>
        private void createdE1C1(object[] args)
        {
            List<Node> nodes = ((Path)args[0]).Route;
            if (step == "createE1C1" &&
                nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:28:3")) &&
                nodes.Contains(nodeRepository.GetNodeByName("Node:Track:2:13,3-18,3")))
            {
                timeController.TimeNormal();
                EventManager.StopListening("pathCreated", createdE1C1);

                gameController.DisplayBoardDialog(nodeRepository.GetNodeByName("Node:Track:2:13,3-18,3").GetBoardNode().GetPosition(),
                    "Great! Now delete it!");

                this.step = "deleteE1C1";
                EventManager.StartListening("nodeRightClicked", deletedE1C1);
            }
        }

        /// <summary>
        /// This is the last stage. Every listener this class added has removed itself by the time
        /// LoadNextLevel runs.
        /// </summary>
        private void deletedE1C1(object[] args)
        {
            var node = (Node)args[0];

            if (step == "deleteE1C1" && node.Name == "Node:Semaphore:28:3")
            {
                timeController.TimeNormal();
                EventManager.StopListening("nodeRightClicked", deletedE1C1);
                gameController.LoadNextLevel();
            }
        }

        /// <summary>
        /// Returns one train, "Os 1000", starting at 08:00 eastbound and passing West End, Central
        /// and East End on platform 1, with a locomotive and two passenger cars. The stations
        /// dictionary must hold all three keys, or the indexer throws KeyNotFoundException.
        /// </summary>
        public List<ScheduledTrain> CreateTimetable(Dictionary<string, Station> stations)
        {
            var timetable = new List<ScheduledTrain>();

            var train1 = new ScheduledTrainBuilder("Os 1000", new TimeSpan(8, 0, 0), RailroadDirection.East)
                .WithPass(stations["West End"], 1)
                .WithPass(stations["Central"], 1)
                .WithPass(stations["East End"], 1)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();

            timetable.Add(train1);

            return timetable;
        }
    }
}
