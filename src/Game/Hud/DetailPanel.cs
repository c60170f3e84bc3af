/*
 * Runs the HUD's two-slot detail area: a left slot holding either the train panel or the contract
 * panel, and a right slot holding the station panel. ShowTrain, ShowContract and ShowStation swap
 * the left panel through HideLeft, play the "PanelMovesIn" and "PanelMovesOut" animator states,
 * and refresh the sub-panel's content. The fields activeAnimator and stationAnimator also serve as
 * flags for whether each slot is visible. Showing a train can open the station it focuses, and
 * showing a station with an empty left slot can open its most important train; each of these inner
 * calls passes false so the two cannot bounce back and forth. When both slots are up,
 * RepositionCombo places them side by side once layout has run.
 */
using Game.Contract;
using Game.Hud.StationDetail;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using JetBrains.Annotations;
using UnityEngine;

namespace Game.Hud
{
    public class DetailPanel : MonoBehaviour
    {
        /// <summary>
        /// Panel for single train information.
        /// </summary>
        public TrainDetail TrainDetail;

        /// <summary>
        /// Panel for contract information.
        /// </summary>
        public ContractDetail ContractDetail;

        /// <summary>
        /// Station detail panel.
        /// </summary>
        public StationDetail.StationDetail StationDetail;

        /// <summary>
        /// Which panel is displayed on the left.
        /// </summary>
        public Panel LeftPanel { get; private set; }

        /// <summary>
        /// Animations for panels combination.
        /// </summary>
        private Animator stationAnimator,
                         activeAnimator;

        /// <summary>
        /// Panel rectangles for positioning.
        /// </summary>
        private RectTransform leftRect;

        /// <summary>
        /// LeftPanel starts as Null, so the first ShowTrain or ShowContract takes the full slide-in
        /// path. A missing TrainDetail only logs here; it does not stop the component.
        /// </summary>
        public void Awake() {
            if (TrainDetail == null) {
                Debug.Log("You should see this only during TEST.");
            }
            LeftPanel = Panel.Null;
        }

        public enum Panel {
            Null,
            Train,
            Contract,
        }

        /// <summary>
        /// Entry point for a schedule with no running train yet. Unlike the Train overload, it
        /// fires no event.
        /// </summary>
        public void ShowTrain(ScheduledTrain scheduledTrain, bool showStation = true) {
            TrainDetail.DisplayScheduledTrain(scheduledTrain);
            UpdateTrainDetail();
            // Passing false stops ShowStation from opening a train in turn, which would re-enter
            // ShowTrain.
            if (showStation && TrainDetail.Destinations.StationToFocus != null) {
                ShowStation(TrainDetail.Destinations.StationToFocus, false);
            }
        }

        public void ShowTrain(Train.Train train, bool showStation = true) {
            TrainDetail.DisplayTrain(train);
            UpdateTrainDetail();
            if (showStation && TrainDetail.Destinations.StationToFocus != null) {
                ShowStation(TrainDetail.Destinations.StationToFocus, false);
            }
            // Listeners of "trainDetailShown" receive the train as the event argument.
            EventManager.TriggerEvent("trainDetailShown", train);
        }

        private void UpdateTrainDetail() {
            // If the train panel is already on the left, DisplayTrain has already swapped the
            // content, so there is no replay of the animation and no repositioning.
            if (LeftPanel == Panel.Train) {
                return;
            }
            HideLeft();
            activeAnimator = TrainDetail.GetComponent<Animator>();
            TrainDetail.gameObject.SetActive(true);
            activeAnimator.Play("PanelMovesIn");
            LeftPanel = Panel.Train;
            leftRect = TrainDetail.GetComponent<RectTransform>();
            // A non-null stationAnimator means the station panel is visible, so the two panels
            // have to be laid out side by side.
            if (stationAnimator != null) {
                StartCoroutine("RepositionCombo");
            }
            // Called directly so the new content appears on this frame rather than waiting for
            // Unity's next Update.
            TrainDetail.Update();
        }

        public void ShowContract(Contract.Contract contract) {
            // If a contract is already shown, only its content changes, and the station panel is
            // not moved to the new origin.
            if (LeftPanel == Panel.Contract) {
                UpdateContractDetail(contract);
                return;
            }
            HideLeft();
            activeAnimator = ContractDetail.GetComponent<Animator>();
            ContractDetail.gameObject.SetActive(true);
            activeAnimator.Play("PanelMovesIn");
            UpdateContractDetail(contract);
            LeftPanel = Panel.Contract;
            leftRect = ContractDetail.GetComponent<RectTransform>();
            // Opens or refreshes the station panel for the contract's origin station, without
            // letting it pick a train.
            ShowStation(contract.Origin.Station, false);
            if (stationAnimator != null) {
                StartCoroutine("RepositionCombo");
            }
        }

        private void UpdateContractDetail(Contract.Contract contract) {
            ContractDetail.Contract = contract;
            ContractDetail.Update();
            EventManager.TriggerEvent("contractDetailShown");
        }

        public void ShowStation(Station station, bool showTrainDetail = true) {
            // already visible
            if (stationAnimator != null) {
                // The station slot is already open, so only its content changes and its position
                // stays as it is.
                UpdateStationDetail(station);
                return;
            }
            stationAnimator = StationDetail.GetComponent<Animator>();
            StationDetail.gameObject.SetActive(true);
            stationAnimator.Play("PanelMovesIn");
            UpdateStationDetail(station);
            // The left slot is empty, so the station's most important train fills it.
            // stationAnimator is already set at this point, so the train path starts
            // RepositionCombo itself.
            if (showTrainDetail && LeftPanel == Panel.Null) {
                ScheduledTrain mostImportant = StationDetail.MostImportantDisplayedTrain;
                if (mostImportant != null) {
                    ShowTrain(mostImportant, false);
                }
            }
            else {
                // show left aligned station detail
                StartCoroutine("RepositionCombo");
            }
        }

        private void UpdateStationDetail(Station station) {
            StationDetail.Station = station;
            StationDetail.Update();
            StationDetail.Timeline.Update();
            EventManager.TriggerEvent("stationDetailShown");
        }

        /// <summary>
        /// Waits for the end of the frame so both rects report widths for their new content, then
        /// puts the two panels edge to edge at local x = 320. Example: a left width of 400 gives a
        /// centre of -200 + 320 = 120, so its right edge is at 320; a station width of 600 gives a
        /// centre of 300 + 320 = 620, so its left edge is also at 320.
        /// </summary>
        private System.Collections.IEnumerator RepositionCombo()
        {
            // With no left panel, the station panel keeps whatever position it already has.
            if (leftRect == null) {
                yield break;
            }
            RectTransform stationDetailRect = StationDetail.GetComponent<RectTransform>();
            yield return new WaitForEndOfFrame();
            float stationWidth = stationDetailRect.rect.width,
                  leftWidth = leftRect.rect.width;
            leftRect.localPosition = new Vector3(
                -leftWidth / 2 + 320,
                leftRect.localPosition.y,
                leftRect.localPosition.z);
            stationDetailRect.localPosition = new Vector3(
                stationWidth / 2 + 320,
                stationDetailRect.localPosition.y,
                stationDetailRect.localPosition.z);
            yield return null;
        }

        /// <summary>
        /// Show contract of displayed train or train's schedule.
        /// </summary>
        [UsedImplicitly]
        public void ShowContractForDisplayedTrain() {
            Train.Train train = TrainDetail.Train;
            ScheduledTrain scheduledTrain = TrainDetail.ScheduledTrain;
            // A running train's own schedule takes precedence. DisplayTrain clears ScheduledTrain,
            // so usually only one of the two is set.
            if (train != null && train.Schedule != null) {
                scheduledTrain = train.Schedule;
            }
            if (scheduledTrain?.Contract != null) {
                ShowContract(scheduledTrain.Contract);
            }
        }

        /// <summary>
        /// Plays the slide-out animation but leaves the GameObject active. Clearing activeAnimator
        /// marks the left slot as empty for the next show call.
        /// </summary>
        private void HideLeft() {
            // hide left
            LeftPanel = Panel.Null;
            if (activeAnimator != null) {
                activeAnimator.Play("PanelMovesOut");
                activeAnimator = null;
            }
        }

        /// <summary>
        /// Afterwards both animator fields are null, so the next show call animates each panel in
        /// again.
        /// </summary>
        public void Hide() {
            // hide left
            HideLeft();

            // hide right
            if (stationAnimator != null)
            {
                stationAnimator.Play("PanelMovesOut");
                stationAnimator = null;
            }
        }

        /// <summary>
        /// Clears the content of the three sub-panels only. LeftPanel and the animator fields are
        /// left as they are.
        /// </summary>
        public void Reset() {
            TrainDetail.Reset();
            StationDetail.Reset();
            ContractDetail.Reset();
        }
    }
}
