/*
 * Draws a station's timetable as a horizontal timeline: one TimelinePlatform row per track, a
 * current-time marker, six ten-minute labels and one TrainVisit bar per scheduled visit. Assigning
 * a different Station rebuilds the rows and forces an immediate refresh. After that, Update
 * refreshes at most twice per second: it raises an alert for long-waiting trains, moves the labels
 * and syncs the bars with the timetable. The view starts ten minutes before the current time, and
 * XPosition turns a time into the distance from that start, which TrainVisit uses to place its
 * bars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Railroad;
using Game.Schedule;
using Game.Time;
using TMPro;
using UnityEngine;

namespace Game.Hud.StationDetail
{
    public class Timeline : MonoBehaviour
    {
        public TimeController TimeController;
        public Timetable Timetable;
        public TimelinePlatform TimelinePlatformPrefab;
        public GameObject PlatformsHolder;
        public TrainVisit TrainVisitPrefab;

        public RectTransform CurrentTimeLine;
        public List<TextMeshProUGUI> TimeLabels;
        public List<RectTransform> TimeLabelLines;
        public TrainPopup TrainPopup;

        /// <summary>
        /// Labels sit between 45 and 745, a 700-unit strip; at 1400 units per hour (see
        /// TimeToDistance) that is 30 minutes, from 10 minutes before now to 20 after.
        /// </summary>
        private const float TimeLabelMinPosition = 45f;
        private const float TimeLabelMaxPosition = 745f;
        private static TimeSpan oneMinute;
        private static TimeSpan tenMinutes;

        private Railroad.Station station;
        public Railroad.Station Station
        {
            get
            {
                return station;
            }
            set
            {
                if (value == station)
                    return;

                station = value;
                RecreatePlatforms();
                MostImportantDisplayedTrain = null;
                // Zero makes the next Update run at once instead of waiting out the half-second
                // interval.
                nextUpdate = 0;
            }
        }

        /// <summary>
        /// Keyed by visit, so bars survive between updates and only added or dropped visits cause
        /// instantiation or destruction.
        /// </summary>
        private readonly Dictionary<StationVisit, TrainVisit> displayedVisits = new Dictionary<StationVisit, TrainVisit>();
        private TimeSpan minTime;
        private float nextUpdate;
        private Dictionary<int, TimelinePlatform> platforms;

        private void Awake()
        {
            oneMinute = TimeSpan.FromMinutes(1);
            tenMinutes = TimeSpan.FromMinutes(10);
        }

        public void Update()
        {
            if (Station == null)
                return;
            
            if (UnityEngine.Time.fixedTime < nextUpdate)
                return;

            nextUpdate = UnityEngine.Time.fixedTime + 0.5f; // Update twice per second, not every frame

            UpdateBadlyDelayed();
            UpdateLabels();
            UpdateTrains();
        }

        private void UpdateBadlyDelayed()
        {
            // Picks the waiting train whose PrepareTime lies furthest back, but only if that is
            // more than ten minutes ago; the popup is placed 40 units below the timeline.
            var badlyDelayedTrain = Station.WaitingTrains
                .Where(train => train.PrepareTime < TimeController.CurrentTime - tenMinutes)
                .OrderBy(train => train.PrepareTime)
                .FirstOrDefault();
            if (badlyDelayedTrain != null)
                TrainPopup.DisplayAlert(badlyDelayedTrain, gameObject.transform.position - new Vector3(0, 40));
            else
                TrainPopup.ClearAlert();
        }

        private void RecreatePlatforms()
        {
            platforms?.Values.ForEach(platform => Destroy(platform.gameObject));
            displayedVisits.Clear();

            // Rows are ordered by the y of each track's first grid point, highest first, and keyed
            // by track number, so visits find their row through Track.StationNumber.
            platforms = Station.Tracks
                .OrderByDescending(pair => pair.Value.BoardTrack.GridTrackPoints[0].y)
                .Select(InstantiateOnePlatform)
                .ToDictionary(pair => pair.Key, pair => pair.Value);

            CurrentTimeLine.sizeDelta = new Vector2(CurrentTimeLine.sizeDelta.x, platforms.Count * 25);

            UpdateTrains();
        }

        private KeyValuePair<int, TimelinePlatform> InstantiateOnePlatform(KeyValuePair<int, Track> pair)
        {
            int stationNr = pair.Key;
            var track = pair.Value;
            
            var platform = Instantiate(TimelinePlatformPrefab, PlatformsHolder.transform, false);
            platform.Init(stationNr, track.Active);

            return new KeyValuePair<int, TimelinePlatform>(stationNr, platform);
        }

        private void UpdateLabels()
        {
            minTime = TimeController.CurrentTime - tenMinutes;
            // The marker sits ten minutes into the view: 10/60 h × 1400 = 233.3, plus the 45
            // offset gives about 278.3.
            CurrentTimeLine.anchoredPosition = new Vector3(XPosition(TimeController.CurrentTime) + TimeLabelMinPosition, -25);

            // must align up, otherwise when the lines are longer than one row, it is hard to view against trains - which are only vertically aligned
            var labelTime = minTime + TimeSpan.FromMinutes(10 - minTime.Minutes % 10);
            // hack, to remove seconds, as they make the labels jump
            labelTime = new TimeSpan(labelTime.Days, labelTime.Hours, labelTime.Minutes, 0);
            // Example: a minTime of 12:03:20 gives 12:10:20, cut to 12:10, so the labels run from
            // 12:10 to 13:00; a minTime of 12:00:30 adds a full ten minutes and also starts at
            // 12:10. Six ten-minute steps give six different Minutes / 10 values from 0 to 5, so
            // each label and line object is used once per pass.
            for (int i= 0; i < 6; i++)
            {
                int labelIndex = (labelTime.Minutes / 10);
                float x = XPosition(labelTime) + TimeLabelMinPosition;
                var label = TimeLabels[labelIndex];
                var line = TimeLabelLines[labelIndex];
                // DateTime is only used to format the span as HH:mm; a span of a day or more shows
                // its time of day.
                label.text = $@"{new DateTime(labelTime.Ticks):HH\:mm}";
                label.rectTransform.anchoredPosition = new Vector3(x, 0);
                line.anchoredPosition = new Vector3(x, 0);
                // The first label lies 0 to 10 minutes after minTime, so at least the last three
                // labels fall past 745 and are hidden.
                label.gameObject.SetActive(x < TimeLabelMaxPosition);
                line.gameObject.SetActive(x < TimeLabelMaxPosition);
                
                labelTime += tenMinutes;
            }
        }

        private void UpdateTrains()
        {
            // The query runs from 11 minutes before now to 21 minutes after, one minute wider on
            // each side than the visible 30 minutes.
            var before = TimeController.CurrentTime - tenMinutes - oneMinute; // one minute - so that a train closing a slot is also shown
            var after = TimeController.CurrentTime + tenMinutes + tenMinutes + oneMinute; // must show trains scheduled before X and Y departs (and leaving is shifted by X)
            
            var trains = Timetable.ByStation(Station, before, after);
            // A waiting train takes precedence; otherwise the first train the timetable returns is
            // used, or null when there is none.
            MostImportantDisplayedTrain = station.WaitingTrains.Any() ? Station.WaitingTrains.First() : trains.FirstOrDefault();

            // Maps each visit of the listed trains to this station back to its train; a train
            // calling here twice yields two entries and two bars.
            var visits2Trains = new Dictionary<StationVisit, ScheduledTrain>();
            trains.ForEach(train => 
                train.Visits
                    .Where(visit => visit.Station == Station)
                    .ForEach(visit => visits2Trains[visit] = train));
            
            displayedVisits.Where(pair => !visits2Trains.ContainsKey(pair.Key))
                .ToList() // to persist, so that Destroy doesnt break the iteration
                .ForEach(pair =>
                {
                    Destroy(pair.Value.gameObject);
                    displayedVisits.Remove(pair.Key);
                });

            visits2Trains.Where(visit => !displayedVisits.ContainsKey(visit.Key))
                .ForEach(visit =>
                {
                    // Needs a platform row for every visited track number; the dictionary indexer
                    // throws KeyNotFoundException otherwise.
                    var parent = platforms[visit.Key.Track.StationNumber].PlatformLine; 
                    var trainVisit = Instantiate(TrainVisitPrefab, parent.transform, false).GetComponent<TrainVisit>(); // next outwards: parent must not be world space
                    trainVisit.Init(this, visit.Value, visit.Key);

                    displayedVisits[visit.Key] = trainVisit;
                });

            // A bar is kept when its visit's track number changes, so here it is moved under the
            // row of its current track instead of being recreated.
            displayedVisits.Where(pair => pair.Value.transform.parent != platforms[pair.Key.Track.StationNumber].PlatformLine.transform) // orphaned visit, because the train is no longer scheduled to reach the station
                .ForEach(pair => pair.Value.transform.SetParent(platforms[pair.Key.Track.StationNumber].PlatformLine.transform, false)); // next outwards: parent must not be world space
        }

        public float XPosition(TimeSpan time)
        {
            return TimeToDistance(time - minTime);
        }

        public static float TimeToDistance(TimeSpan time)
        {
            // At 1400 units per hour, ten minutes is 233.3 units and one minute about 23.3.
            return (float)time.TotalHours * 2 * 700;
        }

        /// <summary>
        /// Set on each train update and reset to null when the station changes.
        /// </summary>
        public ScheduledTrain MostImportantDisplayedTrain;
    }
}
