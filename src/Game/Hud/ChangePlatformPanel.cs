/*
 * Lets the player move a station visit to another track. Show binds a visit and its station to the
 * track selector, and picking a track reassigns the visit's track and hides the panel.
 */
using Game.Hud;
using Game.Schedule;
using UnityEngine;

namespace Game.Hud
{
    public class ChangePlatformPanel : MonoBehaviour
    {
        public StationVisit StationVisit;
        public TrackSelector TrackSelector;

        void Awake()
        {
            // Only active tracks other than the visit's current one can be picked. The chosen
            // number indexes the bound station's Tracks, so Show must have been called before any
            // pick.
            TrackSelector.Init(track => track.Active && StationVisit.Track != track, _ => false, trackNr =>
            {
                StationVisit.Track = StationVisit.Station.Tracks[trackNr];
                Hide();
            });
        }

        public void Show(StationVisit stationVisit)
        {
            gameObject.SetActive(true);
            StationVisit = stationVisit;
            TrackSelector.Station = stationVisit.Station;
        }

        public void Hide()
        {
            gameObject.SetActive(false);
            TrackSelector.Station = null;
        }
    }
}
