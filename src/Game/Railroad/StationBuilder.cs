/*
 * Fluent builder that collects a station's name, level letter, sign, border flag, tracks and
 * weights. Build creates a Station ScriptableObject and initialises it with these values and
 * auto-accept on. Build copies the track dictionary, so ClearTracks or later AddTrack calls leave
 * stations already built unchanged. The Weights dictionary is handed over by reference, so it is
 * shared with every station built from this builder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Game.Board;
using Game.Contract;

namespace Game.Railroad {
    public class StationBuilder {
        public char LevelChar {
            get;
            private set;
        }
        
        public string Name {
            get;
            private set;
        }

        public StationSign StationSign {
            get;
            private set;
        }

        public bool IsBorder {
            get;
            private set;
        }

        private Dictionary<int, Track> stationTracks = new Dictionary<int, Track>();

        public Dictionary<TrainType, double> Weights {
            get;
            private set;
        }
        
        public char ClosestCoachYardRef {
            get;
            set;
        }

        private StationBuilder(string name, char levelChar) {
            LevelChar = levelChar;
            Name = name;
            Weights = new Dictionary<TrainType, double>();
        }

        public static StationBuilder Create(string name, char levelChar) {
            return new StationBuilder(name, levelChar);
        }

        public StationBuilder WithStationSign(StationSign stationSign) {
            StationSign = stationSign;
            return this;
        }

        public StationBuilder AddTrack(int number, Track track) {
            // Dictionary.Add throws on a duplicate track number.
            stationTracks.Add(number, track);
            return this;
        }

        public void ClearTracks() {
            stationTracks.Clear();
        }

        public StationBuilder AddWeight(TrainType trainType, string weight) {
            // Double.Parse uses the current culture and throws on text that is not a number. A
            // repeated train type overwrites the earlier weight.
            Weights[trainType] = Double.Parse(weight);
            return this;
        }

        /// <summary>
        /// After trimming, only B (border) and I (not border) are accepted; anything else throws.
        /// </summary>
        public StationBuilder BeingBorder(string borderFlag) {
            borderFlag = StringUtils.TrimFull(borderFlag);
            if (borderFlag == "B") {
                IsBorder = true;
                return this;
            } else if (borderFlag == "I") {
                IsBorder = false; return this;
            } else {
                throw new ArgumentException("borderFlag shall be 'B' or 'I', is " + borderFlag);
            }
        }

        public Station Build() {
            var station = UnityEngine.ScriptableObject.CreateInstance<Station>();
            station.InitStation(Name, StationSign, LevelChar, IsBorder, ClosestCoachYardRef, new Dictionary<int, Track>(stationTracks), Weights, true);
            return station;
        }
    }
}
