/*
 * Serializable snapshot of a station's name and auto-accept flag. Load finds the station by that
 * name in the repository and writes the saved flag back onto it.
 */
using System;

namespace Game.Railroad {
    [Serializable]
    public class SavedStationReference {
        private readonly string name;
        private readonly bool autoAccept;

        public SavedStationReference(Station station) {
            name = station.Name;
            autoAccept = station.AutoAccept;
        }

        public Station Load() {
            var station = GameController.StationRepository.GetStationByName(name);
            station.AutoAccept = autoAccept;
            return station;
        }
    }
}
