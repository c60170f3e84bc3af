/*
 * Shows the details of one contract in a HUD panel and keeps them current every frame while a
 * contract is assigned. Awake wires the track selector to the contract's origin station and to
 * trial runs through the contract controller. Update splits its work. Status, the reject button,
 * the run-train panel and the dispatch count are refreshed every frame. The name, train type,
 * payment and destination list are rebuilt only when the assigned contract differs from
 * lastContract. Reset unmarks the prototype's board train, clears both contract references and
 * hides the panel, so the next assignment rebuilds everything.
 */
using System;
using Game.Contract;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Game.Hud {
    using UnityEngine.Assertions;

    [RequireComponent(typeof(CanvasGroup))]
    public class ContractDetail : MonoBehaviour {
        /// <summary>
        /// Set from code rather than the inspector; while it is null, Update only plays the exit
        /// animation.
        /// </summary>
        [NonSerialized] public Contract.Contract Contract;
        public ContractController ContractController;
        public TextMeshProUGUI ContractName;
        public TextMeshProUGUI TrainTypeText;
        public TextMeshProUGUI CountText;
        public TextMeshProUGUI PaymentText;
        public TextMeshProUGUI PenalizationsText;
        public TextMeshProUGUI StatusText;
        public Destinations Destinations;
        public GameObject RunTrainPanel;
        public TrackSelector TrackSelector;
        public Button Reject;

        public Animator Animator;
        
        /// <summary>
        /// Contract seen by the previous Update; comparing against it limits the text and
        /// destination rebuild to frames where the contract changed.
        /// </summary>
        private Game.Contract.Contract lastContract;

        /// <summary>
        /// The second callback answers false for every track number, and the third starts a trial
        /// run of the current contract on the chosen track through the controller.
        /// </summary>
        private void Awake() {
            // The first predicate decides which tracks can be picked: only in routing mode, and
            // for REUSE_EXIT contracts only tracks the controller offers for conversion at the
            // origin station, otherwise any active, free track.
            TrackSelector.Init(
                track => GameController.Current.CurrentGameMode == GameController.GameMode.Routing && Contract != null  &&
                         (Contract.ReuseMode == ReuseMode.REUSE_EXIT ? 
                              ContractController.TracksForConversion(Contract.Origin.Station).Contains(track) : 
                          track.Active && track.AllocationState == Game.Railroad.Node.State.Free),
                trackNr => false,
                trackNr => ContractController.RunTrial(Contract, trackNr)
             );
        }

        public void Update() {
            // With no contract the panel animates out on every frame and nothing else is touched,
            // so the texts keep their last values.
            if (Contract == null) {
                Animator.Play("PanelMovesOut");
                return;
            }

            Reject.interactable = Contract.IsRejectable;

            // hide running train panel for all but new contracts
            RunTrainPanel.SetActive(Contract.Status == ContractStatus.NEW);

            // Set every frame so the selector works on the origin station of whichever contract is
            // currently shown.
            TrackSelector.Station = Contract.Origin.Station;
            
            // Any status outside these cases throws, and it throws again on every frame the
            // contract stays in that status.
            switch (Contract.Status) {
                case ContractStatus.ACCEPTED:
                    StatusText.text = "Accepted";
                    break;
                case ContractStatus.TRIAL:
                    StatusText.text = "Trial";
                    break;
                case ContractStatus.ACTIVE:
                    StatusText.text = "Active";
                    break;
                case ContractStatus.EXPIRED:
                    StatusText.text = "Expired";
                    break;
                case ContractStatus.REJECTED:
                    StatusText.text = "Rejected";
                    break;
                case ContractStatus.NEW:
                    // The ticks become a DateTime only to format a clock time, so 9h05m shows as
                    // "Expires at 09:05"; the escaped colon prints literally instead of the
                    // culture's time separator.
                    StatusText.text = $"Expires at {new DateTime(Contract.OfferedUntil.Ticks):HH\\:mm}";
                    break;
                case ContractStatus.FULFILLED:
                    StatusText.text = $"Fulfilled";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // True on the first frame after an assignment, after Reset cleared lastContract, or
            // when a different contract is set.
            if (!Contract.Equals(lastContract)) {
                ContractName.text = $"Contract #{Contract.ContractNumber}";
                TrainTypeText.text =
                    $"<size=130%>{TrainTypeConfig.Name(Contract.TrainType)}<size=100%> train (max speed <size=130%>{Contract.MaxSpeed:0}</size> kmph) ({Contract.RoutingResult.Distance:0})";
                PaymentText.text = $"Payment: up to <size=130%>{Contract.PaymentPerTrain:n0}</size> per train";
                PenalizationsText.text = "";
                
                // Rebuilds the destination lines from the contract's origin, its optional
                // mandatory stop and its destination.
                Destinations.DisplayContract(Contract);
                
                // Marks the contract's prototype train on the board; Reset removes this mark.
                if (Contract.Prototype != null && Contract.Prototype.BoardTrain != null) {
                    Contract.Prototype.BoardTrain.IsHighlighted = true;
                }
            }
            
            // An expired contract leaves CountText with whatever the previous status wrote there.
            switch (Contract.Status) {
                case ContractStatus.ACTIVE:
                    CountText.text = $"Dispatched: <size=130%>{Contract.DispatchedCount}/{Contract.MandatoryCount}</size>";
                    break;
                case ContractStatus.FULFILLED:
                    CountText.text = $"Dispatched: <size=130%>{Contract.DispatchedCount}</size>";
                    break;
                case ContractStatus.EXPIRED:
                    break;
                default:
                    // Covers NEW, ACCEPTED, TRIAL and REJECTED, which all show the mandatory count
                    // still to dispatch.
                    CountText.text = $"To dispatch: <size=130%>{Contract.MandatoryCount}</size> mandatory trains";
                    break;
            }

            // Must come last so the next frame treats this contract as already displayed.
            lastContract = Contract;
        }

        [UsedImplicitly]
        public void RejectContract() {
            ContractController.Reject(Contract);
        }
        
        [UsedImplicitly]
        public void ShowTrain() {
            GameController.Current.DetailPanel.ShowTrain(Contract.ActiveSchedule, true);
        }

        /// <summary>
        /// Clearing lastContract as well means reassigning the same contract later still triggers a
        /// full rebuild. The x position is set back to 0, keeping y and z, before the object is
        /// deactivated.
        /// </summary>
        public void Reset() {
            if (Contract != null && Contract.Prototype != null && Contract.Prototype.BoardTrain != null) {
                Contract.Prototype.BoardTrain.IsHighlighted = false;
            }
            
            Contract = null;
            lastContract = null;

            var trans = GetComponent<RectTransform>();
            trans.localPosition = new Vector3(0, trans.localPosition.y, trans.localPosition.z);
            gameObject.SetActive(false);
        }
    }
}
