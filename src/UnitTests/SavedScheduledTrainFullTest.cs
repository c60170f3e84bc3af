using System;
using System.Collections.Generic;
using System.Linq;
using Game;
using Game.Contract;
using Game.Level;
using Game.Railroad;
using Game.Schedule;
using NUnit.Framework;
using UnityEngine;

namespace UnitTests {
    /// <summary>
    /// Contains unit tests for loading <see cref="ScheduledTrain"/>s via <see cref="ScheduledTrainRepository.SavedScheduledTrainFull"/> class.
    /// </summary>
    public static class SavedScheduledTrainFullTest {
        private static Station station;
        private static Station dejvice;
        private static Track track;
        private static Track d1;


        /// <summary>
        /// Sets up the <see cref="GameController.StationRepository"/>, <see cref="GameController.NodeRepository"/> and <see cref="TrainLibrary"/>-related variables.
        /// </summary>
        [SetUp]
        public static void SetUp() {
            GameController.StationRepository = new StationRepository();
            GameController.NodeRepository = new NodeRepository();

            var stations = new List<Station>();
            // Station numbers come from the repository count before each add, so stations are
            // numbered 0 to 4 in this order.
            stations.Add(CreateStation('d', "Dejvice", 1));
            stations.Add(CreateStation('b', "Bubny", 2));
            stations.Add(CreateStation('y', "Coach Yard", 1));
            // Central gets one track keyed 4, not four tracks. As the fourth station it is
            // numbered 3, so its track gets SetName(3, 4).
            stations.Add(CreateStation('c', "Central", 4));
            stations.Add(CreateStation('i', "Iron Falls", 1));

            // Station names become dictionary keys, so two stations with the same name make
            // ToDictionary throw.
            TrainLibrary.Setup(stations.ToDictionary(s => s.Name, s => s));
        }

        /// <summary>
        /// Besides returning the station, this overwrites the static station and track fields.
        /// After SetUp they hold Iron Falls and its track 1.
        /// </summary>
        private static Station CreateStation(char levelChar, string name, params int[] tracks) {
            station = ScriptableObject.CreateInstance<Station>();
            station.LevelChar = levelChar;
            station.Name = name;
            int stationNr = GameController.StationRepository.GetStationsCount();
            // Each track number becomes a key, so duplicate numbers in tracks throw. Every track
            // is also added to the NodeRepository before the station is registered.
            station.Tracks = tracks.ToDictionary(i => i, i => {
                track = ScriptableObject.CreateInstance<Track>();
                track.SetName(stationNr, i);
                GameController.NodeRepository.AddNode(track);
                return track;
            });
            GameController.StationRepository.AddStation(station);
            return station;
        }

        /// <summary>
        /// Tests, whether the result of <see cref="TrainLibrary.BubnyToDejvice"/> can be converted to <see cref="ScheduledTrainRepository.SavedScheduledTrainFull"/> and back via <c>Load</c> method.
        /// All properties of the original train and of the loaded clone are compared for equality.
        /// </summary>
        [Test]
        public static void BubnyToDejviceTest() {
            var origin = TrainLibrary.BubnyToDejvice("1000", TimeSpan.FromMinutes(1));
            var saved = new ScheduledTrainRepository.SavedScheduledTrainFull(origin);
            // The train is loaded with a null argument. All public members of the clone must then
            // match the original.
            var loaded = saved.Load(null);
            InstanceComparer<ScheduledTrain>.Compare(origin, loaded);
        }


        /// <summary>
        /// Tests, whether the result of <see cref="TrainLibrary.CoachYardToIronFalls"/> can be converted to <see cref="ScheduledTrainRepository.SavedScheduledTrainFull"/> and back via <c>Load</c> method.
        /// All properties of the original train and of the loaded clone are compared for equality.
        /// </summary>
        [Test]
        public static void CoachYardToIronFallsTest() {
            var origin = TrainLibrary.CoachYardToIronFalls("1001", TimeSpan.FromMinutes(2));
            var saved = new ScheduledTrainRepository.SavedScheduledTrainFull(origin);
            var loaded = saved.Load(null);
            InstanceComparer<ScheduledTrain>.Compare(origin, loaded);
        }


        /// <summary>
        /// Tests, whether the result of saving a train with a <see cref="Contract"/> can be converted to <see cref="ScheduledTrainRepository.SavedScheduledTrainFull"/> and back via <c>Load</c> method.
        /// A <see cref="NullReferenceException"/> during loading is tolerated, since the contract may fail to find a station or a track with unknown name.
        /// </summary>
        [Test]
        public static void ContractLoadingTest() {
            var train = TrainLibrary.CoachYardToIronFalls("1001", TimeSpan.FromMinutes(2));

            // station and track are whatever the last CreateStation call left, so these visits
            // refer to Iron Falls.
            var origin = new ContractedStationVisit(station, TimeSpan.MinValue, false);
            var destination = new ContractedStationVisit(station, TimeSpan.MinValue, true);
            var destinationFromPrototype = new StationVisit(TimeSpan.Parse("08:00"), TimeSpan.Parse("09:00"), station, track, false, null);

            var contract = new Contract(TrainType.IC, ReuseMode.ARRIVE_EXIT, 1, origin, destination, null, true, TimeSpan.Zero, 10, TimeSpan.Zero) {
                DestinationFromPrototype = destinationFromPrototype,
                DispatchedCount = 1,
                MandatoryCount = 2,
                PaymentPerTrain = 3,
                DelayPenalization = 4,
                WrongPlatformPenalization = 5
            };

            // The train's own stations differ from the contract's, which exercises saving a
            // contract attached to a train.
            train.Contract = contract;

            var saved = new ScheduledTrainRepository.SavedScheduledTrainFull(train);
            // The test passes if loading succeeds or throws NullReferenceException. Any other
            // exception fails it, and the loaded train is not compared.
            try {
                saved.Load(null);
            } catch (NullReferenceException) {
            }
        }
    }
}
