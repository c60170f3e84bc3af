/*
 * Left-hand detail panel for either a running train or a scheduled train that is not on the board
 * yet. DisplayTrain and DisplayScheduledTrain each set one of Train and ScheduledTrain and clear
 * the other. Update runs each frame and is also called by DetailPanel. It switches from a schedule
 * to its train once TrainController reports one, then refreshes the buttons, the speed and state
 * text and the conversion note. For a scheduled train waiting at its first station, it shows a
 * TrackSelector, where clicking a free active track spawns the train. lastTrain and
 * lastScheduledTrain track changes, so the board highlight moves and the blinking resets when the
 * shown train changes.
 */
using System.Linq;
using Game.Board;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Game.Hud
{
    // Show detail for train selected in timetable.
    [RequireComponent(typeof(CanvasGroup))]
    public class TrainDetail : MonoBehaviour
    {
        public TrainController TrainController;
        public GameController GameController;
        public ResearchController ResearchController;
        public Menu.GameButtons GameButtons;
        public Colors Colors;
        public AutomationController AutomationController;
        public Button Automation;
        public Button ChangeDirection;
        public Button Detach;
        public Button Shunting;
        public Button ShowContract;
        public TextMeshProUGUI TrainName;
        public TextMeshProUGUI State;
        public Destinations Destinations;
        public TextMeshProUGUI ConvertInfo;
        /// Buttons to select a station track, where an awaiting train enters.
        public GameObject TrainEnterGroup;
        public TrackSelector TrainEnterTrackSelector;

        /// <summary>
        /// The last scheduled train rendered, used to reset blinking when the shown schedule
        /// changes.
        /// </summary>
        private ScheduledTrain lastScheduledTrain;
        /// <summary>
        /// The last running train rendered, whose board highlight is cleared when another train or
        /// a schedule takes over.
        /// </summary>
        private Train.Train lastTrain;

        [UsedImplicitly]
        public ChangePlatformPanel ChangePlatformPanel;

        public Train.Train Train { get; private set; }
        public ScheduledTrain ScheduledTrain { get; private set; }

        private void Awake() {
            // A track can be picked only if it is active, free and the game is in Routing mode.
            // The highlighted track is the one of the schedule's first visit. A click spawns the
            // schedule's train on the chosen track.
            TrainEnterTrackSelector.Init(
                stationTrack => stationTrack.Active
                                && stationTrack.AllocationState == Node.State.Free
                                && GameController.Current.CurrentGameMode == GameController.GameMode.Routing,
                trackNr =>
                    ScheduledTrain.Visits.First().Track.StationNumber ==
                    trackNr,
                trackNr =>
                    TrainController.SpawnManuallyAcceptedTrain(
                        ScheduledTrain,
                        trackNr
                    )
            );
        }

        public void Update() {
            // Refreshes Destinations when the running train differs from the last one rendered.
            if (Train != null && Train != lastTrain
            ) {
                Destinations.DisplayTrain(Train);
            }

            if (ScheduledTrain != null) {
                // Once the scheduled train has spawned, the panel switches to it. DisplayTrain
                // clears ScheduledTrain, so the code below continues with the running train.
                Train.Train train = TrainController.GetTrainBySchedule(ScheduledTrain);
                if (train != null) {
                    DisplayTrain(train);
                }
                else {
                    UpdateScheduledTrainDetail();
                    // Returns early because Train is null on this path.
                    return;
                }
            }
            if (Train != null) {
                UpdateTrainDetail();
            }
        }

        public void DisplayTrain(Train.Train train) {
            ScheduledTrain = null;
            Train = train;
            Destinations.DisplayTrain(train);
            ChangePlatformPanel.Hide();
        }

        public void DisplayScheduledTrain(ScheduledTrain scheduledTrain) {
            ScheduledTrain = scheduledTrain;
            Train = null;
            Destinations.DisplayScheduledTrain(scheduledTrain);
            ChangePlatformPanel.Hide();
        }

        private void UpdateScheduledTrainDetail() {
            // A train that is not yet running cannot change direction, detach or shunt, so those
            // buttons are hidden.
            ChangeDirection.gameObject.SetActive(false);
            Detach.gameObject.SetActive(false);
            Shunting.gameObject.SetActive(false);
            ShowContract.gameObject.SetActive(GameController.GameButtons.ContractsButton.interactable);
            Automation.gameObject.SetActive(
                ResearchController.HasResearched(ResearchController.Research.AutomationStationOtherTrain) ||
                ResearchController.HasResearched(ResearchController.Research.AutomationStationSameTrain));
            // Coming from a running train, its highlight on the board is turned off.
            if (lastTrain != null) {
                ClearTrainHighlight();
                lastTrain = null;
            }
            // When a different schedule is shown, blinking stops so the selector can choose its
            // highlighted track again.
            if (!ScheduledTrain.Equals(lastScheduledTrain)) {
                lastScheduledTrain = ScheduledTrain;

                TrainEnterTrackSelector.EnsureNotBlinking();
            }
            UpdateName(ScheduledTrain.ReportingNumber);
            // The train waits at the station of its first visit; the track buttons appear only
            // while it is in that station's waiting list.
            Station waitingStation = ScheduledTrain.Visits.First().Station;
            bool trainWaiting = waitingStation.WaitingTrains.Contains(ScheduledTrain);
            State.text = trainWaiting ? "<size=130%>Waiting</size> to enter the station" : "";
            TrainEnterGroup.SetActive(trainWaiting);
            TrainEnterTrackSelector.Station = waitingStation;
            UpdateConversion(ScheduledTrain);
        }

        private void UpdateTrainDetail() {
            Shunting.gameObject.SetActive(ResearchController.HasResearched(ResearchController.Research.Shunting));
            // The Shunting button is highlighted only while the train is in shunting mode.
            Shunting.image.color = Train.OperationMode == OperationMode.Shunting ? Colors.HighlightedColor : Color.white;
            Shunting.interactable = Train.CanToggleShunting();
            Detach.gameObject.SetActive(ResearchController.HasResearched(ResearchController.Research.Shunting));
            Detach.interactable = Train.CanDetachLocomotive();
            Automation.gameObject.SetActive(
                ResearchController.HasResearched(ResearchController.Research.AutomationStationOtherTrain) ||
                ResearchController.HasResearched(ResearchController.Research.AutomationStationSameTrain));
            Automation.interactable = Train.Schedule.Contract != null;
            ChangeDirection.gameObject.SetActive(true);
            // In Automation mode, the button stays enabled even when the train itself cannot
            // change direction.
            ChangeDirection.interactable = Train.CanChangeDirection() || GameController.CurrentGameMode == GameController.GameMode.Automation;
            ShowContract.gameObject.SetActive(GameController.GameButtons.ContractsButton.interactable);
            TrainEnterGroup.SetActive(false);
            UpdateName(Train.Schedule.ReportingNumber);

            // Converts the speeds by a factor of 3.6 and rounds them to whole numbers; for
            // example, 25 and 30 give "90 / 108".
            string state = string.Format("<size=130%>{0:0} / {1:0}</size> kmph",
                                         Train.CurrentSpeed * 3.6,
                                         Train.MaxSpeed * 3.6);

            if (Train.StopReasons.Any()) {
                string stoppingOrStopped;
                // Waiting for a contract replaces every stop-reason text.
                if (Train.WaitingForReuse) {
                    stoppingOrStopped = "waiting for contract";
                }
                else {
                    stoppingOrStopped = Train.CurrentSpeed > 0 ? "stopping" : "stopped";
                    string stopLocation = null;
                    // Only the first stop reason is named, and other reasons show just "stopping"
                    // or "stopped". Example: speed 0 with Semaphore first gives "0 / 108 kmph,
                    // stopped at semaphore".
                    switch (Train.StopReasons.First()) {
                        case StopReason.AutoBlock:
                        case StopReason.Semaphore:
                            stopLocation = "at semaphore";
                            break;
                        case StopReason.Station:
                            stopLocation = "at station";
                            break;
                        case StopReason.Train:
                            stopLocation = "to join trains";
                            break;
                        case StopReason.Reversing:
                            stopLocation = "to reverse direction";
                            break;
                    }
                    if (stopLocation != null) {
                        stoppingOrStopped += " " + stopLocation;
                    }
                }
                state += ", " + stoppingOrStopped;
            }
            State.text = state;
            // The old highlight is cleared and ShowContract's state is set only when the train
            // changes, not on every frame.
            if (!Train.Equals(lastTrain)) {
                ClearTrainHighlight();
                lastTrain = Train;
                ShowContract.interactable = Train.Schedule?.Contract != null;
            }
            // Set on every refresh, so the highlight holds while the panel shows this train.
            Train.BoardTrain.IsHighlighted = true;
            UpdateConversion(Train.Schedule, Train);
        }

        private void ClearTrainHighlight() {
            if (lastTrain != null && lastTrain.BoardTrain != null) {
                lastTrain.BoardTrain.IsHighlighted = false;
            }
        }

        private void UpdateName(string name) {
            TrainName.text = name;
        }

        /// <summary>
        /// Builds up to two lines. ConvertsFrom adds "formed from X". Then either ConvertsTo adds
        /// "will change to Y", or a train waiting for reuse adds the wait note.
        /// </summary>
        private void UpdateConversion(ScheduledTrain scheduledTrain, Train.Train train = null) {
            string txt = "";
            if (scheduledTrain.ConvertsFrom != null) {
                txt = "The train was formed from <b>" + scheduledTrain.ConvertsFrom.ReportingNumber + "</b>.";
            }
            if (scheduledTrain.ConvertsTo != null) {
                if (txt != "") {
                    txt += "\n";
                }
                txt += "The train will change to <b>"
                                        + scheduledTrain.ConvertsTo.ReportingNumber
                                        + "</b> in the last station.";
            }
            else {
                if (txt != "") {
                    txt += "\n";
                }

                if (train != null && train.WaitingForReuse) {
                    txt += "Train waits for a contract that reuses it.";
                }
            }
            // An empty text hides the label, so it takes no space.
            if (txt == "") {
                ConvertInfo.gameObject.SetActive(false);
            }
            else {
                ConvertInfo.gameObject.SetActive(true);
                ConvertInfo.text = txt;
            }
        }

        [UsedImplicitly]
        public void AutomationClicked() {
            if (Train == null && ScheduledTrain == null) {
                return;
            }
            // Uses the running train's schedule contract when there is a train, otherwise the
            // scheduled train's contract.
            GameButtons.ShowAutomation(Train != null ? Train.Schedule.Contract : ScheduledTrain.Contract);
        }
        [UsedImplicitly]
        public void ShuntingClicked() {
            if (Train == null) {
                return;
            }
            Train.ToggleShunting();
            Shunting.image.color = Train.OperationMode == OperationMode.Shunting ? Colors.HighlightedColor : Color.white;
        }

        [UsedImplicitly]
        public void ChangeDirectionClicked() { 
            if (Train == null) {
                return;
            }
            // Automation mode sends the request through AutomationController instead of the train.
            if (GameController.CurrentGameMode == GameController.GameMode.Automation) {
                AutomationController.ChangeTrainDirection();
            }
            else { 
                Train.ChangeDirection();
            }
        }

        [UsedImplicitly]
        public void DeatachLocomotiveClicked() {
            if (Train == null) {
                return;
            }
            TrainController.DetachLocomotive(Train);
        }

        /// <summary>
        /// Turns off the board highlight, clears both trains and Destinations, and moves the panel
        /// back to x = 0, which undoes RepositionCombo's offset. It then hides the panel and stops
        /// any track blinking.
        /// </summary>
        public void Reset() {
            if (Train != null && Train.BoardTrain != null
                && Train.BoardTrain.IsHighlighted) {
                Train.BoardTrain.IsHighlighted = false;
            }
            Train = null;
            ScheduledTrain = null;
            if (Destinations != null) {
                Destinations.Clear();
            }
            RectTransform rect = GetComponent<RectTransform>();
            rect.localPosition = new Vector3(0, rect.localPosition.y, rect.localPosition.z);
            gameObject.SetActive(false);
            TrainEnterTrackSelector.EnsureNotBlinking();
        }
    }
}
