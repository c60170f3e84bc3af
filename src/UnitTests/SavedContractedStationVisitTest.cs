using System;
using Game;
using Game.Contract;
using Game.Railroad;
using NUnit.Framework;
using UnityEngine;

namespace UnitTests {
    /// <summary>
    /// Contains unit tests for saving / loading contracted station visits.
    /// </summary>
    public static class SavedContractedStationVisitTest {
        private static Station station;


        /// <summary>
        /// NUnit runs this before each test. A new repository is assigned each time, so stations
        /// from earlier tests don't stay registered.
        /// </summary>
        [SetUp]
        public static void SetUp() {
            station = ScriptableObject.CreateInstance<Station>();
            station.Name = "station1";
            GameController.StationRepository = new StationRepository();
            GameController.StationRepository.AddStation(station);
        }


        /// <summary>
        /// Tests, whether <see cref="ContractedStationVisit"/> can be serialized and deserialized correctly and its properties can be compared.
        /// </summary>
        [Test]
        public static void SaveContractedStationVisit() {
            var visit = new ContractedStationVisit(station, TimeSpan.FromMinutes(1), isTerminus: true);
            var saved = new ContractedStationVisit.SavedContractedStationVisit(visit);
            var loaded = saved.Load();
            // The return value is ignored because any difference already fails through an
            // assertion.
            InstanceComparer<ContractedStationVisit>.Compare(visit, loaded);
        }
    }
}
