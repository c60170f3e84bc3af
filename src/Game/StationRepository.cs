/*
 * Indexes stations twice, by name and by their LevelChar reference, and keeps both maps in step
 * through SetStations, AddStation and Clear. Clear also destroys the station objects.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using UnityEngine;

namespace Game
{
    public class StationRepository
    {
        private Dictionary<string, Station> stations = new Dictionary<string, Station>();

        private Dictionary<char, Station> stationsByRef = new Dictionary<char, Station>();

        public void SetStations(Dictionary<string, Station> stations)
        {
            this.stations = new Dictionary<string, Station>(stations);
            // ToDictionary throws if two stations share a LevelChar.
            stationsByRef = this.stations.Values.ToDictionary(station => station.LevelChar);
        }

        public void AddStation(Station station)
        {
            // Both Add calls throw on a duplicate name or character.
            stations.Add(station.Name, station);
            stationsByRef.Add(station.LevelChar, station);
        }

        public Station GetStationByName(string name)
        {
            return stations[name];
        }

        public Station GetStationByRef(char stationRef)
        {
            return stationsByRef[stationRef];
        }

        public void Clear()
        {
            // Destroys every station component before the maps are emptied.
            stations.ForEach(station => MonoBehaviour.Destroy(station.Value));
            stations.Clear();
            stationsByRef.Clear();
        }

        [DebugMethod]
        public Station GetFirst()
        {
            // First throws when no station is present.
            return stations.First().Value;
        }

        public Station GetLast()
        {
            return stations.Last().Value;
        }

        public Dictionary<string, Station> GetStationMap()
        {
            // Returns the live dictionary, not a copy, so changes made through it bypass
            // stationsByRef.
            return stations;
        }

        public IEnumerable<Station> GetStations()
        {
            return stations.Values;
        }

        public int GetStationsCount()
        {
            return stations.Count;
        }
    }
}
