/*
 * Play-mode integration tests that move trains through the "trainMovementTest" level. Most tests
 * set up the scene, activate the board and build paths between named nodes with
 * Interlocking.CreatePath. They then add a scheduled train, speed up time and wait frame by frame
 * until the train stands on the target track or reaches a sink. Finally they assert which nodes it
 * occupies. The last test instead checks that building a path turns another semaphore's IsActing
 * off, and that deallocating the path turns it back on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Game;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;
using RailroadTrain = Game.Train.Train;
using Object = System.Object;
using Random = System.Random;

namespace IntegrationTests {
    public class TrainMovementTest : BaseIntegrationTest {
        /// <summary>
        /// The level name is set in the static constructor, so it is in place before the first test
        /// object is created and SetupScene loads that level.
        /// </summary>
        static TrainMovementTest() {
            LevelConfiguration.CurrentLevel = "trainMovementTest";
        }

        private bool shortShuntingReceived;
        // A UnityTest behaves like a coroutine in PlayMode
        // and allows you to yield null to skip a frame in EditMode

        [SetUp]
        public void Setup() {
            // [SetUp] runs before each test, and this one only defers to the base class set-up.
            base.Setup();
        }

        #region Auto Block

        [UnityTest]
        public IEnumerator AutoBlockEastToWest() {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            yield return new WaitForEndOfFrame();

            // Nodes are looked up by their exact names in the level. The two paths run from the
            // first semaphore to the auto block, then from the next semaphore on to the target
            // track, so the train can cross the auto block section.
            Node semaphoreFrom = GameController.NodeRepository.GetNodeByName("Node:Semaphore:15:3");
            Node autoBlockFrom = GameController.NodeRepository.GetNodeByName("Node:AutoBlock:10:3");
            Node semaphoreGiving = GameController.NodeRepository.GetNodeByName("Node:Semaphore:10:3");
            Node trackToGo = GameController.NodeRepository.GetNodeByName("Node:Track:2:1,3-6,3");

            // CreatePath must return a path for both routes, or the test fails here before any
            // train is added.
            Assert.IsNotNull(GameController.Interlocking.CreatePath(semaphoreFrom as Semaphore, autoBlockFrom as Connection, false));
            Assert.IsNotNull(GameController.Interlocking.CreatePath(semaphoreGiving as Semaphore, trackToGo as Connection, false));

            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();

            // The level must contain exactly three stations.
            Assert.AreEqual(3, StationRepository.GetStationsCount());

            Station coachYard = StationRepository.GetStationByName("Coach Yard");
            Station central = StationRepository.GetStationByName("Central");

            Assert.NotNull(coachYard);
            Assert.NotNull(central);
            
            // The train enters at time zero heading west, passes first through Central and then
            // Coach Yard, on track 1 of each.
            var sched = new ScheduledTrainBuilder("Os 1000", new TimeSpan(0, 0, 0), RailroadDirection.West)
                .WithPass(central, trackNumber:1)
                .WithPass(coachYard, trackNumber:1)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
            GameController.Timetable.AddTrain(sched);
            yield return new WaitForEndOfFrame();

            // The running train is found through the same schedule object that was added to the
            // timetable.
            var train = GameController.TrainController.GetTrainBySchedule(sched);
            // Time is sped up so that the run finishes in fewer frames. The loop waits until the
            // train stands with its head on the target track, not merely for the first frame
            // with zero speed.
            GameController.TimeController.TimeFaster();

            // The do/while waits at least one frame before checking. It stops only when the train
            // has zero speed and its head is on trackToGo, so an earlier stop elsewhere keeps the
            // loop going.
            do {
                yield return null;
            } while (train.CurrentSpeed > 0 || train.Head != trackToGo);
            
            // Single() throws unless exactly one node is occupied. This assertion therefore also
            // requires the whole train to fit on the target track.
            Assert.IsTrue(train.OccupiedNodes.Single() == trackToGo);
        }

        [UnityTest]
        public IEnumerator AutoBlockWestToEast() {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            yield return new WaitForEndOfFrame();

            Node semaphoreFrom = GameController.NodeRepository.GetNodeByName("Node:Semaphore:6:3");
            Node autoBlockFrom = GameController.NodeRepository.GetNodeByName("Node:AutoBlock:10:3");
            Node semaphoreGiving = GameController.NodeRepository.GetNodeByName("Node:Semaphore:13:3");
            Node trackToGo = GameController.NodeRepository.GetNodeByName("Node:Track:2:15,3-20,3");

            Assert.IsNotNull(GameController.Interlocking.CreatePath(semaphoreFrom as Semaphore, autoBlockFrom as Connection, false));
            Assert.IsNotNull(GameController.Interlocking.CreatePath(semaphoreGiving as Semaphore, trackToGo as Connection, false));

            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();

            Assert.AreEqual(3, StationRepository.GetStationsCount());

            Station coachYard = StationRepository.GetStationByName("Coach Yard");
            Station central = StationRepository.GetStationByName("Central");

            Assert.NotNull(coachYard);
            Assert.NotNull(central);
            
            // Mirror of the previous test: the train heads east through Coach Yard and then
            // Central.
            var sched = new ScheduledTrainBuilder("Os 1000", new TimeSpan(0, 0, 0), RailroadDirection.East)
                .WithPass(coachYard, trackNumber:1)
                .WithPass(central, trackNumber:1)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
            GameController.Timetable.AddTrain(sched);
            yield return new WaitForEndOfFrame();

            var train = GameController.TrainController.GetTrainBySchedule(sched);
            GameController.TimeController.TimeFaster();

            // Waits for InSink instead of a stop, because the train is expected to end in the sink
            // at the end of the target track.
            do {
                yield return null;
            } while (!train.InSink);
            
            // The expected node is the first Sink among the target track's end points. The train
            // must occupy only that sink.
            Assert.IsTrue(train.OccupiedNodes.Single() == ((Connection)trackToGo).EndPoints.OfType<Sink>().First());
        }
        #endregion
        [UnityTest]
        public IEnumerator VerticalSwitchWithoutDirectionChange() {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            yield return new WaitForEndOfFrame();

            // Same second path and sink check as AutoBlockWestToEast. The first path starts at a
            // different semaphore, and the train passes East End instead of Coach Yard.
            Node semaphoreFrom = GameController.NodeRepository.GetNodeByName("Node:Semaphore:6:0");
            Node autoBlockFrom = GameController.NodeRepository.GetNodeByName("Node:AutoBlock:10:3");
            Node semaphoreGiving = GameController.NodeRepository.GetNodeByName("Node:Semaphore:13:3");
            Node trackToGo = GameController.NodeRepository.GetNodeByName("Node:Track:2:15,3-20,3");

            Assert.IsNotNull(GameController.Interlocking.CreatePath(semaphoreFrom as Semaphore, autoBlockFrom as Connection, false));
            Assert.IsNotNull(GameController.Interlocking.CreatePath(semaphoreGiving as Semaphore, trackToGo as Connection, false));

            yield return new WaitForEndOfFrame();

            Assert.AreEqual(3, StationRepository.GetStationsCount());

            Station eastEnd = StationRepository.GetStationByName("East End");
            Station central = StationRepository.GetStationByName("Central");

            Assert.NotNull(eastEnd);
            Assert.NotNull(central);
            
            var sched = new ScheduledTrainBuilder("Os 1000", new TimeSpan(0, 0, 0), RailroadDirection.East)
                .WithPass(eastEnd, trackNumber:1)
                .WithPass(central, trackNumber:1)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
            GameController.Timetable.AddTrain(sched);
            yield return new WaitForEndOfFrame();

            var train = GameController.TrainController.GetTrainBySchedule(sched);
            GameController.TimeController.TimeFaster();

            do {
                yield return null;
            } while (!train.InSink);
            
            Assert.IsTrue(train.OccupiedNodes.Single() == ((Connection)trackToGo).EndPoints.OfType<Sink>().First());
        }
        
        [UnityTest]
        public IEnumerator VerticalSwitchWithDirectionChange() {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            yield return new WaitForEndOfFrame();

            // A single path leads from that semaphore straight to the same target track as
            // AutoBlockEastToWest. The train heads east from East End to Coach Yard.
            Node semaphoreFrom = GameController.NodeRepository.GetNodeByName("Node:Semaphore:6:0");
            Node trackToGo = GameController.NodeRepository.GetNodeByName("Node:Track:2:1,3-6,3");

            Assert.IsNotNull(GameController.Interlocking.CreatePath(semaphoreFrom as Semaphore, trackToGo as Connection, false));

            yield return new WaitForEndOfFrame();

            Assert.AreEqual(3, StationRepository.GetStationsCount());

            Station eastEnd = StationRepository.GetStationByName("East End");
            Station coachYard = StationRepository.GetStationByName("Coach Yard");

            Assert.NotNull(eastEnd);
            Assert.NotNull(coachYard);
            
            var sched = new ScheduledTrainBuilder("Os 1000", new TimeSpan(0, 0, 0), RailroadDirection.East)
                .WithPass(eastEnd, trackNumber:1)
                .WithPass(coachYard, trackNumber:1)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
            GameController.Timetable.AddTrain(sched);
            yield return new WaitForEndOfFrame();

            var train = GameController.TrainController.GetTrainBySchedule(sched);
            GameController.TimeController.TimeFaster();

            // Same stop condition as AutoBlockEastToWest: zero speed with the head on the target
            // track.
            do {
                yield return null;
            } while (train.CurrentSpeed > 0 || train.Head != trackToGo);
            
            Assert.IsTrue(train.OccupiedNodes.Single() == trackToGo);
        }
        
        [UnityTest]
        public IEnumerator NotActingSemaphore() {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            yield return new WaitForEndOfFrame();

            // Only one path is built here, from a different semaphore, and no train runs.
            Semaphore semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:6:0") as Semaphore;
            Node trackToGo = GameController.NodeRepository.GetNodeByName("Node:Track:2:1,3-6,3");
            Semaphore notActing = GameController.NodeRepository.GetNodeByName("Node:Semaphore:6:3") as Semaphore;
            // Before any path exists, the other semaphore must report acting.
            Assert.IsTrue(notActing.IsActing);
            Assert.IsNotNull(GameController.Interlocking.CreatePath(semaphore, trackToGo as Connection, false));

            yield return new WaitForEndOfFrame();
            // One frame after the path is built, the other semaphore must no longer act.
            Assert.IsFalse(notActing.IsActing);
            // The path is released through its start semaphore. One frame later the other
            // semaphore must be acting again.
            GameController.Interlocking.DeallocatePath(semaphore);
            yield return new WaitForEndOfFrame();
            Assert.IsTrue(notActing.IsActing);
        }
    }
}
