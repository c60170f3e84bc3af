/*
 * Runs the second tutorial, on long chained routes, as a chain of event handlers with no stage
 * field. Handlers for paths and clicks advance only when the created Route holds an expected
 * semaphore and target node, or the clicked node matches. Handlers for other events advance on
 * their first occurrence. Each removes itself, sets normal time, shows the next board dialog and
 * subscribes the next handler. The timetable starts empty, and one train is added mid-tutorial
 * once the route is complete. The final handler checks the platform the train ended at and either
 * loads the next level or offers a restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Schedule;
using Game.Time;

namespace Game.Level
{
    public class Tutorial2 : LevelDefinition
    {
        private readonly GameController gameController;
        private readonly Timetable timetable;
        private readonly NodeRepository nodeRepository;
        /// <summary>
        /// Held from construction for building the train in path6Created. CreateTimetable ignores
        /// its own stations argument.
        /// </summary>
        private readonly Dictionary<string, Game.Railroad.Station> stations;
        private readonly TimeController timeController;

        public Tutorial2(GameController gameController, Timetable timetable, NodeRepository nodeRepository, TimeController timeController, Dictionary<string, Game.Railroad.Station> stations)
        {
            this.timeController = timeController;
            this.gameController = gameController;
            this.timetable = timetable;
            this.nodeRepository = nodeRepository;
            this.stations = stations;
        }

        /// <summary>
        /// Empty on purpose here, since the only train is added later through timetable.AddTrain.
        /// </summary>
        public List<ScheduledTrain> CreateTimetable(Dictionary<string, Game.Railroad.Station> stations)
        {
            return new List<ScheduledTrain>();
        }

        public string Name => "tutorial2";
        public bool IsEndless => true;
        public bool IsBuildingEnabled => false;
        public ScoringModel ScoringModel => ScoringModel.NONE;
        public bool ContractsEnabled => false;
        public bool ConfirmEachContract => false;
        public bool SaveLoadPossible => false;
        public int InitialScore => throw new System.NotImplementedException("LevelInstance not scored");

        /// <summary>
        /// Only the first listener is registered here. Each later one is subscribed by the handler
        /// before it.
        /// </summary>
        public void Start()
        {
            gameController.GameBoard.ActivateAll();

            Game.Railroad.Node semaphore1 = nodeRepository.GetNodeByName("Node:Semaphore:52:4");
            gameController.DisplayBoardDialog(semaphore1.GetBoardNode().GetPosition(),
                "Let's move to a complex scenario. Assume you are going to create a route from Iron Falls to Minestown.\n" +
                "\n" +
                "Click this semaphore to start routing!");
            EventManager.StartListening("nodeClicked", semaphore1Clicked);

            gameController.CameraController.ResetCamera();
        }

        public LevelDefinitionState Save()
        {
            throw new System.NotImplementedException();
        }

        public void Load(LevelDefinitionState state)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Advances only when the named semaphore is clicked. The next stage waits for a path from
        /// it into the autoblock.
        /// </summary>
        private void semaphore1Clicked(object[] args)
        {
            var node = (Game.Railroad.Node)args[0];

            if (node.Name == "Node:Semaphore:52:4")
            {
                timeController.TimeNormal();
                EventManager.StopListening("nodeClicked", semaphore1Clicked);
                node = nodeRepository.GetNodeByName("Node:AutoBlock:40:4");

                gameController.DisplayBoardDialog(node.GetBoardNode().GetPosition(),
                    "The dashed section is an autoblock. Autoblocks are long tracks (much longer than displayed) split by automatic semaphores to several blocks. You can send another train to autoblock as soon as its first block is free. All trains in one autoblock must go in same direction.\n" +
                    "\n" +
                    "Click anywhere inside this autoblock to finish first part of the route!");

                EventManager.StartListening("pathCreated", pathToAutoblockCreated);
            }
        }

        /// <summary>
        /// Both the starting semaphore and the autoblock must be in the Route. Other paths are
        /// ignored and this listener stays.
        /// </summary>
        private void pathToAutoblockCreated(object[] args)
        {
            List<Game.Railroad.Node> nodes = ((Game.Railroad.Path)args[0]).Route;

            if (
                nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:52:4")) &&
                nodes.Contains(nodeRepository.GetNodeByName("Node:AutoBlock:40:4")))
            {
                timeController.TimeNormal();
                EventManager.StopListening("pathCreated", pathToAutoblockCreated);

                Game.Railroad.Node node = nodeRepository.GetNodeByName("Node:Track:2:30,4-34,4");

                gameController.DisplayBoardDialog(node.GetBoardNode().GetPosition(),
                    "Note the highlighted semaphores and tracks. It indicates that routing is still on.\n" +
                    "\n" +
                    "Extend the route by clicking this track!");

                EventManager.StartListening("pathCreated", path3Created);
            }
        }

        /// <summary>
        /// Accepts the next chained section, from semaphore 40:4 to the highlighted track. A new
        /// listener handles each section because each needs its own endpoints.
        /// </summary>
        private void path3Created(object[] args)
        {
            List<Game.Railroad.Node> nodes = ((Game.Railroad.Path)args[0]).Route;

            if (
                nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:40:4")) &&
                nodes.Contains(nodeRepository.GetNodeByName("Node:Track:2:30,4-34,4"))
            )
            {
                timeController.TimeNormal();
                EventManager.StopListening("pathCreated", path3Created);

                Game.Railroad.Node node = nodeRepository.GetNodeByName("Node:AutoBlock:21:4");

                gameController.DisplayBoardDialog(node.GetBoardNode().GetPosition(),
                    "So, you can chain routing commands to speed up route creation.\n" +
                    "\n" +
                    "Extend the route to this autoblock!");

                EventManager.StartListening("pathCreated", path4Created);
            }
        }

        /// <summary>
        /// Requires semaphore 30:4 and the autoblock at 21:4 in the created Route.
        /// </summary>
        private void path4Created(object[] args)
        {
            List<Game.Railroad.Node> nodes = ((Game.Railroad.Path)args[0]).Route;

            if (
                nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:30:4")) &&
                nodes.Contains(nodeRepository.GetNodeByName("Node:AutoBlock:21:4"))
            )
            {
                timeController.TimeNormal();
                EventManager.StopListening("pathCreated", path4Created);

                Game.Railroad.Node node = nodeRepository.GetNodeByName("Node:Track:2:8,5-15,5");

                gameController.DisplayBoardDialog(node.GetBoardNode().GetPosition(),
                    "Remember that just one click is needed to extend the route if routing is on. Ignore semaphore acting in opposite direction. Focus on what is highlighted.\n" +
                    "\n" +
                    "Extend the route to this track (#3)! ");

                EventManager.StartListening("pathCreated", path5Created);
            }
        }

        /// <summary>
        /// Requires semaphore 21:4 and track 8,5-15,5. The stage then moves on to an event that is
        /// not about paths.
        /// </summary>
        private void path5Created(object[] args)
        {
            List<Game.Railroad.Node> nodes = ((Game.Railroad.Path)args[0]).Route;

            if (
                nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:21:4")) &&
                nodes.Contains(nodeRepository.GetNodeByName("Node:Track:2:8,5-15,5"))
            )
            {
                timeController.TimeNormal();
                EventManager.StopListening("pathCreated", path5Created);

                Game.Railroad.Node node = nodeRepository.GetNodeByName("Node:Semaphore:15:5");

                gameController.DisplayBoardDialog(node.GetBoardNode().GetPosition(),
                    "Good! You have created a long route. Note that the semaphores acting in opposite direction switched to a different symbol ('='). Trains ignore them.\n" +
                    "\n" +
                    "Right-click to blank space to exit routing!");

                EventManager.StartListening("routingDisabled", routingExited);
            }
        }

        /// <summary>
        /// Reacts to the first "routingDisabled" event with no further check.
        /// </summary>
        private void routingExited(object[] args)
        {
            timeController.TimeNormal();
            EventManager.StopListening("routingDisabled", routingExited);

            Game.Railroad.Node node = nodeRepository.GetNodeByName("Node:Track:2:3,3-5,3");

            gameController.DisplayBoardDialog(node.GetBoardNode().GetPosition(),
                "To start routing again, you have to click the semaphore at the beginning of the subsequent route.\n" +
                "\n" +
                "Extend the route to this track (two clicks needed)!");

            EventManager.StartListening("pathCreated", path6Created);
        }

        /// <summary>
        /// Requires semaphore 8:5 and track 3,3-5,3. Only once the whole route is built is the
        /// train created and added.
        /// </summary>
        private void path6Created(object[] args)
        {
            List<Game.Railroad.Node> nodes = ((Game.Railroad.Path)args[0]).Route;

            if (
                nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:8:5")) &&
                nodes.Contains(nodeRepository.GetNodeByName("Node:Track:2:3,3-5,3"))
            )
            {
                timeController.TimeNormal();
                EventManager.StopListening("pathCreated", path6Created);

                Game.Railroad.Node node = nodeRepository.GetNodeByName("Node:Semaphore:15:5");

                gameController.DisplayBoardDialog(
                    node.GetBoardNode().GetPosition(),
                    "You have finished the route for a train. All tracks, switches and semaphores are set and allocated for the train.\n" +
                    "\n" +
                    "Watch the train approaching the station!"
                );

                // Formatting 100 with "000" gives "100", so the name is "Os1100". The train
                // departs 25 seconds after the current game time, heading west. It stops at Iron
                // Falls platform 2, spends 180 seconds in transit and ends at Minestown platform
                // 1, with a locomotive and three passenger cars.
                var train = new ScheduledTrainBuilder(
                    $"Os1{100:000}",
                    timeController.CurrentTime + TimeSpan.FromSeconds(25),
                    Game.Railroad.RailroadDirection.West
                )
                    .WithStop(stations["Iron Falls"], 2)
                    .WithTransit(TimeSpan.FromSeconds(180))
                    .WithTerminus(stations["Minestown"], 1)
                    .HavingLocomotive()
                    .HavingPassengerCars(3)
                    .Build();

                this.timetable.AddTrain(train);

                // The next stage begins when the first "trainStopped" event arrives, whichever
                // train raised it.
                EventManager.StartListening("trainStopped", trainStopped);
            }
        }

        private void trainStopped(object[] args)
        {
            timeController.TimeNormal();
            EventManager.StopListening("trainStopped", trainStopped);

            Game.Railroad.Node node = nodeRepository.GetNodeByName("Node:Semaphore:52:4");

            gameController.DisplayBoardDialog(node.GetBoardNode().GetPosition(),
                "Oops, the route is created from a wrong platform (our mistake, we apologize).\n" +
                "\n" +
                "Fix the route so that the train can leave the station! (Remember what right click does...)");

            // Waits for a replacement first section. The route was built from semaphore 52:4, and
            // the fix must start from semaphore 52:3.
            EventManager.StartListening("pathCreated", routeBeginFixed);
        }

        /// <summary>
        /// Accepts a path holding semaphore 52:3 and autoblock 40:4, the same autoblock as the
        /// first section.
        /// </summary>
        private void routeBeginFixed(object[] args)
        {
            List<Game.Railroad.Node> nodes = ((Game.Railroad.Path)args[0]).Route;

            if (
                nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:52:3")) &&
                nodes.Contains(nodeRepository.GetNodeByName("Node:AutoBlock:40:4"))
            )
            {
                timeController.TimeNormal();
                EventManager.StopListening("pathCreated", routeBeginFixed);

                Game.Railroad.Node node = nodeRepository.GetNodeByName("Node:Semaphore:15:5");

                gameController.DisplayBoardDialog(
                    node.GetBoardNode().GetPosition(),
                    "Each train has a timetable. You can see it in train info box that displays after clicking a train.\n" +
                    "\n" +
                    "Click the train to see its details!"
                );

                EventManager.StartListening("trainDetailShown", trainInfoShown);
            }
        }

        /// <summary>
        /// Any "trainDetailShown" event advances, with no check on which train was shown.
        /// </summary>
        private void trainInfoShown(object[] args)
        {
            timeController.TimeNormal();
            EventManager.StopListening("trainDetailShown", trainInfoShown);

            Game.Railroad.Node node = nodeRepository.GetNodeByName("Node:Semaphore:15:5");

            gameController.DisplayBoardDialog(node.GetBoardNode().GetPosition(),
                "You can see the stations as well as platform numbers train should stop at. Each stop has given arrival and departure time. " +
                "You must follow the timetables and route trains to their destinations.\n" +
                "\n" +
                "Fix the route according to the timetable (hint: platform number matters)."
            );

            EventManager.StartListening("pathCreated", routeEndFixed);
        }

        /// <summary>
        /// The fixed end must run from semaphore 21:4 to track 8,4-15,4 rather than the 8,5-15,5
        /// track used earlier.
        /// </summary>
        private void routeEndFixed(object[] args)
        {
            List<Game.Railroad.Node> nodes = ((Game.Railroad.Path)args[0]).Route;
            Game.Railroad.Node track = nodeRepository.GetNodeByName("Node:Track:2:8,4-15,4");

            if (
                nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:21:4")) &&
                nodes.Contains(track)
            )
            {
                timeController.TimeNormal();
                EventManager.StopListening("pathCreated", routeEndFixed);

                gameController.DisplayBoardDialog(
                    track.GetBoardNode().GetPosition(),
                    "You fixed the route. You can watch the train reaching its destination. As the train passes the route, track and semaphores are freed again and ready for another route.\n" +
                    "\n" +
                    "Use buttons in upper right corner to control the speed of time. Try using keys '1', '2' and '3' to cycle through them!"
                );

                EventManager.StartListening("trainDisposed", trainDisposed);
            }
        }

        /// <summary>
        /// Unsubscribes before checking, so only the first disposed train decides the outcome.
        /// Success needs the last stop's track to have StationNumber 1, matching the Minestown
        /// platform 1 terminus. Any other platform shows a Failed modal whose button calls
        /// RestartLevel.
        /// </summary>
        private void trainDisposed(object[] args)
        {
            var train = (Game.Train.Train)args[0];
            EventManager.StopListening("trainDisposed", trainDisposed);

            if (train.Stops.Last() != null && train.Stops.Last().Track.StationNumber == 1)
            {
                gameController.LoadNextLevel();
            }
            else
            {
                gameController.ModalDialog.ShowModalDialog("Failed", "Train arrived to a bad destination platform. Please, try again!", gameController.RestartLevel);
            }
        }
    }
}
