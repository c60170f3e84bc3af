/*
 * Draws one visit of a scheduled train to a station as a bar on a Timeline row and colors it by
 * the visit's progress. Each frame, Update recomputes the bar's start and end times and turns them
 * into positions with Timeline.XPosition. It also derives a DisplayState from whether a real train
 * exists, where that train is and which real visit matches this one. While the train waits to
 * enter the station the bar blinks through a Blinker; otherwise it is set to its state color.
 */
using System;
using System.Linq;
using Game.Board;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using UIElements;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Game.Hud.StationDetail
{
    public class TrainVisit : MonoBehaviour, IPointerEnterHandler, Colorable
    {
        public RectTransform Rectangle;
        public GameObject MinSizer;

        private Timeline timeline;
        private ScheduledTrain scheduledTrain;
        private StationVisit displayedVisit;
        private LayoutElement layoutElement;
        private Image image;
        private Blinker blinker;

        private static Colors colors => GameController.Current.Colors;
        
        /// <summary>
        /// Recomputed from the live train on every read; Update and DefaultColor each read it.
        /// </summary>
        private DisplayState displayState
        {
            get
            {
                var train = Train;

                // train does not exist yet
                if (train == null)
                {
                    // And the displayed visit is the first
                    if (scheduledTrain.Visits.First().Equals(displayedVisit))
                    {
                        if (!displayedVisit.Station.WaitingTrains.Contains(scheduledTrain))
                            return DisplayState.TOBE_ENTERING;
                        return DisplayState.WAITING_TO_ENTER;
                    }
                    return DisplayState.TOBE_PRESENT;
                }

                // Matches this scheduled visit to a real one; null means the train has not made it
                // yet, which the final checks turn into TOBE_PRESENT, and otherwise into LEFT.
                var realVisit = train.RealVisitForScheduledVisit(displayedVisit);

                // The visit is PRESENT only when the train occupies a track of this station and
                // the visit is its next station or the real visit it made last; a train sitting
                // there for another visit falls through.
                if (train.OccupiedNodes.OfType<Track>().Any(track => track.Station == displayedVisit.Station)) // train in the station
                {
                    if (train.NextStation() == displayedVisit || (realVisit != null && realVisit == train.LastStation)) // train currently on the track leading to station, or just departed from it
                    {
                        if (displayedVisit.Terminus || displayedVisit.NonStop)
                            return DisplayState.PRESENT;
                        if (realVisit != null && realVisit.Departed) // Can't happen?
                            return DisplayState.PRESENT;// Doesnt make sense
                        return DisplayState.PRESENT;
                    }
                }

                // This visit has not happened
                if (realVisit == null)
                    return DisplayState.TOBE_PRESENT;

                // Visit have happened
                return DisplayState.LEFT;
            }
        }

        private Train.Train Train => GameController.Current.TrainController.GetTrainBySchedule(scheduledTrain);

        private void Awake()
        {
            layoutElement = MinSizer.GetComponent<LayoutElement>();
            image = GetComponent<Image>();
            blinker = gameObject.AddComponent<Blinker>();
            blinker.Colorable = this;
        }

        public void Init(Timeline timeline, ScheduledTrain scheduledTrain, StationVisit displayedVisit)
        {
            this.timeline = timeline;
            this.scheduledTrain = scheduledTrain;
            this.displayedVisit = displayedVisit;
            // The bar starts in the absent color until the first Update sets its state color.
            image.color = colors.TrainAbsentColor;

            // Creating a bar hides any open popup.
            timeline.TrainPopup.gameObject.SetActive(false);
        }

        private void Update()
        {
            TimeSpan minTime;
            // The bar starts at PrepareTime for the first visit, at From for a non-stop pass and
            // one minute before From for a stop, and ends one minute after To. Example: a stop
            // from 12:05 to 12:07 spans 12:04 to 12:08, which is 4 minutes, so the width is 4/60 ×
            // 1400 ≈ 93.3 units, centered at the midpoint.
            if (displayedVisit == scheduledTrain.Visits.First())
            {
                minTime = scheduledTrain.PrepareTime;
            }
            else if (displayedVisit.NonStop)
            {
                minTime = displayedVisit.From;
            }
            else
            {
                minTime = displayedVisit.From - TimeSpan.FromMinutes(1);
            }

            var maxTime = displayedVisit.To + TimeSpan.FromMinutes(1);

            float minX = timeline.XPosition(minTime);
            float maxX = timeline.XPosition(maxTime);
            float medianX = (minX + maxX) / 2;
            float width = maxX - minX;

            layoutElement.preferredWidth = width;
            // lossy - preferredWidth not always perfectly set (some trains are visibly shorter)
            Rectangle.anchoredPosition = new Vector2(medianX, Rectangle.anchoredPosition.y);

            // bad conditions
            if (displayState == DisplayState.WAITING_TO_ENTER)
                blinker.EnsureBlinking();
            else
            {
                // Outside WAITING_TO_ENTER the color is rewritten every frame, so the bar follows
                // state changes at once.
                blinker.EnsureNotBlinking();
                CurrentColor = DefaultColor;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // The popup is placed at the bar's world position.
            timeline.TrainPopup.Display(scheduledTrain, Rectangle.position);
        }
        
        public Color CurrentColor
        {
            get => image.color;
            set => image.color = value;
        }
        
        public Color DefaultColor
        {
            get
            {
                // TOBE_ENTERING and WAITING_TO_ENTER share a color, so only the blinking
                // alternative color sets a waiting train apart.
                switch (displayState)
                {
                    case DisplayState.TOBE_ENTERING:
                    case DisplayState.WAITING_TO_ENTER:
                        return colors.TrainToBeEnteringColor;
                    case DisplayState.TOBE_PRESENT:
                    case DisplayState.LEFT:
                        return colors.TrainAbsentColor;
                    case DisplayState.PRESENT:
                        return colors.TrainPresentColor;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
        
        public Color AlternativeColor
        {
            get
            {
                // Blinking is started only in WAITING_TO_ENTER, the one state with an alternative
                // color; any other state throws here.
                if (displayState == DisplayState.WAITING_TO_ENTER)
                    return colors.TrainWaitingToEnterColor;
                throw new NotImplementedException("Blinking in DisplayState." + displayState);
            }
        }

        private enum DisplayState
        {
            TOBE_ENTERING, // gray, train not started - train is ScheduledTrain, displayedVisit.ScheduledTrain == scheduledTrain.Visits.First()
            TOBE_PRESENT, // gray, train not started - train is ScheduledTrain, displayedVisit != scheduledTrain.Visits.First()
            WAITING_TO_ENTER, // waiting to enter
            PRESENT, // displayedVisit is real visit 
            LEFT // gray, train departed - train is Real, displayedVisit != real visit
        }
    }
}
