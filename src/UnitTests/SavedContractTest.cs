/*
 * Round-trips a Contract through Contract.SavedContract and its Load method. It then asserts with
 * InstanceComparer that every compared member of the loaded contract matches the original.
 */
using System;
using Game;
using Game.Contract;
using Game.Railroad;
using Game.Schedule;
using NUnit.Framework;
using UnityEngine;

namespace UnitTests {
    /// <summary>
    /// Contains unit tests for saving / loading contracts.
    /// </summary>
    public static class SavedContractTest {
        private static Station station;
        private static Track track;


        /// <summary>
        /// NUnit runs this before each test. It replaces the shared repositories on GameController
        /// with fresh ones that hold only one station named station1 and one track named with
        /// SetName(1, 1). These are the objects the contract's visits refer to.
        /// </summary>
        [SetUp]
        public static void SetUp() {
            track = ScriptableObject.CreateInstance<Track>();
            track.SetName(1, 1);

            station = ScriptableObject.CreateInstance<Station>();
            station.Name = "station1";
            station.Tracks = new System.Collections.Generic.Dictionary<int, Track>() { { 1, track } };

            GameController.StationRepository = new StationRepository();
            GameController.StationRepository.AddStation(station);

            GameController.NodeRepository = new NodeRepository();
            GameController.NodeRepository.AddNode(track);
        }


        /// <summary>
        /// Tests, whether <see cref="Contract"/> can be serialized and deserialized correctly and its properties can be compared.
        /// </summary>
        [Test]
        public static void SaveContract() {
            var origin = new ContractedStationVisit(station, TimeSpan.MinValue, false);
            var destination = new ContractedStationVisit(station, TimeSpan.MinValue, true);
            var destinationFromPrototype = new StationVisit(TimeSpan.Parse("08:00"), TimeSpan.Parse("09:00"), station, track, false, null);

            // Distinct values 1 to 5 for the counts and penalties mean that a member swapped or
            // dropped during saving shows up as a mismatch.
            var contract = new Contract(TrainType.IC, ReuseMode.ARRIVE_EXIT, 1, origin, destination, null, true, TimeSpan.Zero, 10, TimeSpan.Zero) {
                DestinationFromPrototype = destinationFromPrototype,
                DispatchedCount = 1,
                MandatoryCount = 2,
                PaymentPerTrain = 3,
                DelayPenalization = 4,
                WrongPlatformPenalization = 5
            };

            var saved = new Contract.SavedContract(contract);
            var loaded = saved.Load();
            // Compare throws on the first mismatch, so its returned value is not needed.
            InstanceComparer<Contract>.Compare(contract, loaded);
        }
    }
}
