/*
 * Renders one line of a route list: a station name, optionally its track, and either clock times
 * or a stay duration. Each line draws from a Viewable. One implementation adapts a scheduled
 * station visit with a track and exact times. The other adapts a contracted visit with only a
 * station and a duration. Update redraws the text every frame unless the Viewable is static and
 * has already been drawn once. Clicking a line opens the station in the detail panel and then lets
 * the Viewable react by showing or hiding the change-platform panel.
 */
using System;
using JetBrains.Annotations;
using Game.Railroad;
using Game.Schedule;
using Game.Contract;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud {
    public class Destination : MonoBehaviour {
        public TextMeshProUGUI Dest;
        public TextMeshProUGUI Time;
        public Transform Separator;
        public Button ClickButton;

        /// <summary>
        /// Stays null for lines set up through SetCustomDestination, which makes Update and clicks
        /// do nothing for them.
        /// </summary>
        private Viewable viewable;
        /// <summary>
        /// Set after the first full redraw; together with a static viewable it stops all further
        /// redraws.
        /// </summary>
        private bool initialized;
        
        private void Awake() {}

        public void Init(Viewable viewable) {
            this.viewable = viewable;
        }

        /// <summary>
        /// Used for fixed text lines such as the origin and continuation texts: the time label is
        /// removed and the separator is shown.
        /// </summary>
        public void SetCustomDestination(string text) {
            Dest.text = text;
            Destroy(Time.gameObject);
            Destroy(this.Time);
            Separator.gameObject.SetActive(true);
        }

        private void Update() {
            // A static viewable is drawn once, so later changes to its data or its Highlighted
            // flag do not reach the text.
            if (viewable == null || (viewable.Static && initialized)) {
                return;
            }

            // A visit at station number 3 of a station named Alpha reads "Alpha (3)", one with no
            // track reads "Alpha (any)", and without DisplayTrack it is just "Alpha".
            Dest.text = viewable.DisplayTrack ?
                viewable.Station.Name + " (" + (viewable.Track == null ? "any" : viewable.Track.StationNumber.ToString()) + ")" : viewable.Station.Name;
            if (viewable.ExactTimesKnown) {
                // From and To are time spans turned into DateTime values only to print clock
                // times, so a stop from 8h10m to 8h15m shows "08:10 - 08:15".
                Time.text = viewable.NonStop ? 
                    $"<i>passing</i> {new DateTime(viewable.From.Ticks):HH\\:mm}" :
                    $"{new DateTime(viewable.From.Ticks):HH\\:mm} - {new DateTime(viewable.To.Ticks):HH\\:mm}";
            } else if (viewable.NonStop) {
                Time.text = "<i>passing</i>";
            } else {
                // Below two hours the text uses whole minutes, for example 45 min becomes "stops
                // for 45 min". From two hours on, it gives whole hours and the minutes left, so 2h30m
                // prints as "2 h 30 min".
                Time.text = viewable.Duration < TimeSpan.FromHours(2) ? 
                    $"stops for {viewable.Duration.TotalMinutes} min" :
                    $"stops for {(int) viewable.Duration.TotalHours} h {viewable.Duration.Minutes} min";
            }

            // Bold is applied after the texts are built, so it wraps whichever variant was chosen
            // above.
            if (viewable.Highlighted) {
                Dest.text = "<b>" + Dest.text + "</b>";
                Time.text = "<b>" + Time.text + "</b>";
            }

            initialized = true;
        }

        /// <summary>
        /// Disables both the button component and its interaction.
        /// </summary>
        public void DisableClick() {
            ClickButton.enabled = false;
            ClickButton.interactable = false;
        }

        [UsedImplicitly]
        public void DestinationClicked() {
            // Custom text lines have no viewable, so their clicks end here.
            if (viewable?.Station == null) {
                return;
            }
            GameController.Current.DetailPanel.ShowStation(viewable.Station, true);
            viewable.OnClick();
        }

        /// <summary>
        /// Source of one line's data; Static tells Destination whether it may stop redrawing after
        /// the first pass.
        /// </summary>
        public interface Viewable {
            Station Station { get; }
            bool DisplayTrack { get; }
            Track Track { get; }
            bool NonStop { get; }
            bool ExactTimesKnown { get; }
            TimeSpan From { get; }
            TimeSpan To { get; }
            TimeSpan Duration { get; }
            bool Highlighted { get; set; }
            bool Static { get; }
            
            void OnClick();
        }

        public class StationVisitViewable : Viewable {
            public readonly StationVisit StationVisit;

            /// <summary>
            /// isStatic sets only the starting state; OnClick clears it.
            /// </summary>
            public StationVisitViewable(StationVisit stationVisit, bool isStatic) {
                StationVisit = stationVisit;
                Static = isStatic;
            }

            public Station Station => StationVisit.Station;
            public bool DisplayTrack => true;
            public Track Track => StationVisit.Track;
            public bool NonStop => StationVisit.NonStop;
            public bool ExactTimesKnown => true;
            public TimeSpan From => StationVisit.From;
            public TimeSpan To => StationVisit.To;
            public TimeSpan Duration => StationVisit.To - StationVisit.From;
            public bool Highlighted { get; set; }
            public bool Static { get; private set; }
            
            /// <summary>
            /// After a click the line redraws every frame, so later changes to the visit, such as
            /// its track, appear in the text.
            /// </summary>
            public void OnClick() {
                Static = false;
                GameController.Current.DetailPanel.TrainDetail.ChangePlatformPanel.Show(StationVisit);
            }
        }

        /// <summary>
        /// Describes a stop required by a contract. It has no track and no exact times, so its line
        /// shows only "passing" or the stay duration. It is always static.
        /// </summary>
        public class ContractedStationVisitViewable : Viewable {
            private readonly ContractedStationVisit visit;

            public ContractedStationVisitViewable(ContractedStationVisit visit) {
                this.visit = visit;
            }

            public Station Station => visit.Station;
            public bool DisplayTrack => false;
            public Track Track => null;
            public bool NonStop => visit.NonStop;
            public bool ExactTimesKnown => false;
            public TimeSpan From => TimeSpan.Zero;
            public TimeSpan To => TimeSpan.Zero;
            public TimeSpan Duration => visit.Duration;
            public bool Highlighted { get; set; }
            public bool Static => true;

            /// <summary>
            /// Only hides the change-platform panel.
            /// </summary>
            public void OnClick() {
                GameController.Current.DetailPanel.TrainDetail.ChangePlatformPanel.Hide();
            }
        }
    }
}
