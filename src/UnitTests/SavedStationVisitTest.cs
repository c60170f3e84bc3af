/*
 * Round-trips a StationVisit through StationVisit.SavedStationVisit and Load, using the same
 * single-station, single-track setup as the contract test. It then compares the two visits with
 * InstanceComparer.
 */
using System;
using Game;
using Game.Railroad;
using Game.Schedule;
using NUnit.Framework;
using UnityEngine;

namespace UnitTests {
    /// <summary>
    /// Contains unit tests for saving / loading station visits.
    /// </summary>
    public static class SavedStationVisitTest {
        private static Station station;
        private static Track track;


        [SetUp]
        public static void SetUp() {
            track = ScriptableObject.CreateInstance<Track>();
            track.SetName(1, 1);

            station = ScriptableObject.CreateInstance<Station>();
            station.Name = "station1";
            station.Tracks = new System.Collections.Generic.Dictionary<int, Track>() { { 1, track } };

            GameController.StationRepository = new StationRepository();
            GameController.StationRepository.AddStation(station);

            // The track is registered in the node repository as well as in the station's track
            // map.
            GameController.NodeRepository = new NodeRepository();
            GameController.NodeRepository.AddNode(track);
        }


        /// <summary>
        /// Tests, whether <see cref="StationVisit"/> can be serialized and deserialized correctly and its properties can be compared.
        /// </summary>
        [Test]
        public static void SaveStationVisit() {
            // The two times are one minute apart and a direction is set, so those members carry
            // real data into the comparison.
            var visit = new StationVisit(TimeSpan.Zero, TimeSpan.FromMinutes(1), station, track, true, RailroadDirection.East);
            var saved = new StationVisit.SavedStationVisit(visit);
            var loaded = saved.Load();
            InstanceComparer<StationVisit>.Compare(visit, loaded);
        }
    }
}
