/*
 * Runs scheduled trains in the "shuntingTest" level and checks shunting: detaching a front or rear
 * locomotive, coupling a free locomotive to a train, and sending a detached locomotive away. Each
 * test builds a train with ScheduledTrainBuilder, adds it to the timetable and waits a frame. It
 * then looks the train up by its schedule, speeds up time and polls every frame until a speed,
 * vehicle or sink condition holds. The detached locomotive is found as the other train sharing the
 * original train's Head. SetupScene is overridden to activate the whole game board after the base
 * setup.
 */
using System;
using System.Collections;
using System.Linq;
using Game;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;
using Train = Game.Train.Train;

namespace IntegrationTests
{
    public class ShuntingTest : BaseIntegrationTest
    {
        static ShuntingTest()
        {
            // The static constructor picks the level before any test here sets up its scene.
            LevelConfiguration.CurrentLevel = "shuntingTest";
        }

        private bool shortShuntingReceived;

        [SetUp]
        public new void Setup()
        {
            base.Setup();
        }


        [UnityTest]
        public IEnumerator DetachHeadWest()
        {
            // Both directions share one body; only the direction given to the builder differs.
            return DetachHead(RailroadDirection.West);
        }

        [UnityTest]
        public IEnumerator DetachHeadEast()
        {
            return DetachHead(RailroadDirection.East);
        }

        /// <summary>
        /// A train with one locomotive and two cars stops at Central track 2. After the locomotive
        /// is detached, the remaining train must start with both passenger cars, and the detached
        /// locomotive must keep the train's direction.
        /// </summary>
        private IEnumerator DetachHead(RailroadDirection railroadDirection)
        {
            SetupScene();
            yield return new WaitForEndOfFrame();
            Assert.AreEqual(2, StationRepository.GetStationsCount());
            var westEnd = StationRepository.GetStationByName("West End");
            var central = StationRepository.GetStationByName("Central");

            Assert.NotNull(westEnd);
            Assert.NotNull(central);

            var scheduledTrain = new ScheduledTrainBuilder("Os 1000", new TimeSpan(8, 0, 0), railroadDirection)
                .WithStop(central, 2)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();

            GameController.Timetable.AddTrain(scheduledTrain);

            yield return new WaitForEndOfFrame();

            var train = GameController.TrainController.GetTrainBySchedule(scheduledTrain);
            // Time is sped up and the locomotive is detached with no frame in between, so
            // CanDetachLocomotive must already hold one frame after the train is added.
            GameController.TimeController.TimeFaster();

            //wait unit loco active

            Assert.IsTrue(train.CanDetachLocomotive());
            GameController.TrainController.DetachLocomotive(train);

            yield return new WaitForEndOfFrame();

            Assert.IsTrue(train.Vehicles[0] is PassengerCar);
            Assert.IsTrue(train.Vehicles[1] is PassengerCar);

            // The detached locomotive is the train at the same Head that is not the original one;
            // First throws if there is no such train.
            var detached = train.Head.Trains.First(t => t != train);
            Assert.AreEqual(detached.Direction, railroadDirection);

            // The do-while yields at least one frame before it checks, then waits until the
            // detached locomotive has stopped.
            do
            {
                yield return null;
            } while (detached.CurrentSpeed > 0);
        }


        [UnityTest]
        public IEnumerator SimpleSendLocomotive()
        {
            SetupScene();
            yield return new WaitForEndOfFrame();
            Assert.AreEqual(2, StationRepository.GetStationsCount());
            var westEnd = StationRepository.GetStationByName("West End");
            var central = StationRepository.GetStationByName("Central");

            Assert.NotNull(westEnd);
            Assert.NotNull(central);

            // An eastbound train stops at Central track 2, and a free westbound locomotive is
            // spawned on that same track.
            var scheduledTrain = new ScheduledTrainBuilder("Os 1000", new TimeSpan(8, 0, 0),
                    RailroadDirection.East)
                .WithStop(central, 2)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();

            GameController.Timetable.AddTrain(scheduledTrain);

            yield return new WaitForEndOfFrame();

            var train = GameController.TrainController.GetTrainBySchedule(scheduledTrain);

            GameController.SpawnFreeLocomotive(
                GameController.StationRepository.GetStationByName("Central").Tracks[2],
                RailroadDirection.West
            );

            yield return new WaitForEndOfFrame();

            var node = GameController.NodeRepository.GetNodeByName("Node:Semaphore:6:2");
            var trackToGo = GameController.NodeRepository.GetNodeByName("Node:Track:2:8,2-13,2");

            // The path from the semaphore to the target track is expected to fail with the last
            // argument false and to succeed with it true.
            Assert.IsNull(
                GameController.Interlocking.CreatePath((Semaphore)node, (Connection)trackToGo, false)
            );

            //setTrack
            yield return new WaitForEndOfFrame();
            Assert.IsNotNull(
                GameController.Interlocking.CreatePath((Semaphore)node, (Connection)trackToGo, true)
            );

            //wait unit loco active
            yield return new WaitForEndOfFrame();
            GameController.TimeController.TimeFaster();
            // Polls every frame until the train holds two locomotives, that is, until the free
            // locomotive has joined it.
            do
            {
                yield return null;
            } while (train.Vehicles.OfType<Locomotive>().Count() < 2);

            // The joined locomotive ends up at the far end of the train, and the train now runs
            // West, the direction of the added locomotive.
            Assert.IsTrue(train.Vehicles[0] is Locomotive);
            Assert.IsTrue(train.Vehicles[1] is PassengerCar);
            Assert.IsTrue(train.Vehicles[2] is PassengerCar);
            Assert.IsTrue(train.Vehicles[3] is Locomotive);

            Assert.AreEqual(RailroadDirection.West, train.Direction);

            yield return new WaitForEndOfFrame();
            do
            {
                yield return null;
            } while (train.CurrentSpeed > 0);
        }


        [UnityTest]
        public IEnumerator DetachPusherWest()
        {
            return DetachPusher(RailroadDirection.West);
        }


        [UnityTest]
        public IEnumerator DetachPusherEast()
        {
            return DetachPusher(RailroadDirection.East);
        }

        private IEnumerator DetachPusher(RailroadDirection railroadDirection)
        {
            SetupScene();
            yield return new WaitForEndOfFrame();
            Assert.AreEqual(2, StationRepository.GetStationsCount());
            var westEnd = StationRepository.GetStationByName("West End");
            var central = StationRepository.GetStationByName("Central");

            Assert.NotNull(westEnd);
            Assert.NotNull(central);

            // This train departs one second earlier, only passes Central track 2, and has a
            // locomotive at each end.
            var scheduledTrain =
                new ScheduledTrainBuilder("Os 1000",
                        new TimeSpan(7, 59, 59), railroadDirection)
                    .WithPass(central, 2)
                    .HavingLocomotive()
                    .HavingPassengerCars(2)
                    .HavingLocomotive()
                    .Build();

            GameController.Timetable.AddTrain(scheduledTrain);

            yield return new WaitForEndOfFrame();

            var train = GameController.TrainController.GetTrainBySchedule(scheduledTrain);
            GameController.TimeController.TimeFaster();

            // Waits for the train to stop before CanDetachLocomotive is checked.
            do
            {
                yield return null;
            } while (train.CurrentSpeed > 0);

            //wait unit loco active
            yield return new WaitForEndOfFrame();
            Assert.IsTrue(train.CanDetachLocomotive());
            GameController.TrainController.DetachLocomotive(train);

            yield return new WaitForEndOfFrame();

            // Here the front locomotive stays with the cars, so the rear one is detached, and the
            // detached locomotive runs opposite to the train.
            Assert.IsTrue(train.Vehicles[0] is Locomotive);
            Assert.IsTrue(train.Vehicles[1] is PassengerCar);
            Assert.IsTrue(train.Vehicles[2] is PassengerCar);

            var detached = train.Head.Trains.First(t => t != train);
            Assert.AreEqual(detached.Direction, railroadDirection.Opposite());

            do
            {
                yield return null;
            } while (detached.CurrentSpeed > 0);
        }


        [UnityTest]
        public IEnumerator LocomotiveExit()
        {
            SetupScene();
            yield return new WaitForEndOfFrame();
            Assert.AreEqual(2, StationRepository.GetStationsCount());
            var westEnd = StationRepository.GetStationByName("West End");
            var central = StationRepository.GetStationByName("Central");

            Assert.NotNull(westEnd);
            Assert.NotNull(central);
            var railroadDirection = RailroadDirection.East;
            // A single-locomotive eastbound train that passes Central track 1.
            var scheduledTrain =
                new ScheduledTrainBuilder("Os 1000",
                        new TimeSpan(7, 59, 59), railroadDirection)
                    .WithPass(central, 1)
                    .HavingLocomotive()
                    .HavingPassengerCars(2)
                    .Build();

            GameController.Timetable.AddTrain(scheduledTrain);

            yield return new WaitForEndOfFrame();

            var train = GameController.TrainController.GetTrainBySchedule(scheduledTrain);
            GameController.TimeController.TimeFaster();

            // Waits for the train to stop; the locomotive is then detached without a
            // CanDetachLocomotive check.
            do
            {
                yield return null;
            } while (train.CurrentSpeed > 0);

            //wait unit loco active
            GameController.TrainController.DetachLocomotive(train);

            var detached = train.Head.Trains.First(t => t != train);

            // The path from this semaphore to the exit track is requested with the last argument
            // false, and its result is not checked.
            var node = GameController.NodeRepository.GetNodeByName("Node:Semaphore:13:3");
            var trackToGo = GameController.NodeRepository.GetNodeByName("Node:Track:2:20,8-31,8");

            //setTrack

            GameController.Interlocking.CreatePath((Semaphore)node, (Connection)trackToGo, false);

            //wait unit loco active
            yield return new WaitForEndOfFrame();
            // Ends once the detached locomotive has reached a sink.
            do
            {
                yield return null;
            } while (!detached.InSink);
        }


        /// <summary>
        /// Activates the whole game board after the base scene setup, so every test in this fixture
        /// starts on a fully active board.
        /// </summary>
        protected override void SetupScene()
        {
            base.SetupScene();
            GameController.GameBoard.ActivateAll();
        }
    }
}
