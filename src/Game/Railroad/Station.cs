/*
 * A Unity ScriptableObject that holds a station's name, level letter, border flag, numbered tracks
 * and per-train-type weights. InitStation fills it and tells the sign and every track which
 * station and number they belong to; once a name is set, a second call throws. Stations compare
 * and hash by Name alone, so two instances with the same name are equal. FreeTrains reports which
 * of its trains wait for reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Contract;
using Game.Schedule;
using Game.Train;
using UnityEngine;

namespace Game.Railroad {
    [Serializable]
    public class Station : ScriptableObject {
        public StationSign StationSign;

        public string Name;
        
        public char LevelChar;
        
        public bool BorderStation;
        
        public char ClosestCoachYardRef;

        /// <summary>
        /// True as soon as any one track is active; false when there are no tracks.
        /// </summary>
        public bool Active => Tracks.Values.Any(track => track.Active);

        public List<ScheduledTrain> WaitingTrains = new List<ScheduledTrain>();

        public Dictionary<int, Track> Tracks;

        public Dictionary<TrainType, double> Weights;

        public bool AutoAccept;

        public void InitStation(
            string stationName,
            StationSign stationSign, 
            char levelChar, 
            bool isBorder, 
            char closestCoachYardRef, 
            Dictionary<int, Track> tracks, 
            Dictionary<TrainType, double> weights, 
            bool autoAccept) {

            if (!string.IsNullOrEmpty(Name)) {
                // Someone may call us twice, which is not desired.
                throw new Exception("Station already intialized");
            }

            Name = stationName;
            StationSign = stationSign;
            if (stationSign != null) {
                stationSign.InitStationSign(this);
            }
            LevelChar = levelChar;
            BorderStation = isBorder;
            ClosestCoachYardRef = closestCoachYardRef;
            Tracks = tracks;
            Weights = weights;
            AutoAccept = autoAccept;
            
            // Each track learns its station and its number, the dictionary key.
            foreach (var keyValue in tracks) {
                keyValue.Value.SetStation(this, keyValue.Key);
            }
        }

        protected bool Equals(Station other) {
            return string.Equals(Name, other.Name);
        }

        public override bool Equals(object obj) {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((Station) obj);
        }

        /// <summary>
        /// Agrees with Equals: only Name counts, and a null Name hashes to 0.
        /// </summary>
        public override int GetHashCode() => Name?.GetHashCode() ?? 0;

        public override string ToString() => "Station " + LevelChar + " " + Name;
        
        /// <summary>
        /// Maps each train that waits for reuse and whose contract is of the given type to the
        /// number of the track it stands on. A train with no schedule or contract yields null and
        /// is skipped.
        /// </summary>
        public Dictionary<Train.Train, int> FreeTrains(TrainType trainType) {
            var result = new Dictionary<Train.Train, int>();
            
            foreach (var trackOccupation in Tracks) {
                trackOccupation.Value.Trains
                    .Where(train => train.Schedule?.Contract?.TrainType == trainType)
                    .Where(train => train.WaitingForReuse)
                    .ForEach(train => result[train] = trackOccupation.Key);
            }

            return result;
        }
    }
}
