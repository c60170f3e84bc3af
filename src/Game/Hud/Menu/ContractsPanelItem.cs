/*
 * Shows one contract row. SetContract fills the labels, destinations and reject button only when
 * the contract reference changes. Update shows the next arrival time of the day, caching it until
 * game time passes it and then stepping forward by the contract's period.
 */
using System;
using Game.Contract;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud.Menu
{
    public class ContractsPanelItem : MonoBehaviour
    {
        public TextMeshProUGUI Title;
        public TextMeshProUGUI Price;
        public TextMeshProUGUI Type;
        public TextMeshProUGUI NextArrival;
        public Destinations Destinations;
        public Button RejectButton;
        private ContractsPanel contractsPanel;
        private Contract.Contract contract;
        /// <summary>
        /// Cached next arrival; null means it must be seeded again from the active schedule's
        /// PrepareTime.
        /// </summary>
        private TimeSpan? nextArrival;

        public void Init(ContractsPanel contractsPanel)
        {
            this.contractsPanel = contractsPanel;
        }

        private void Update()
        {
            if (contract == null)
            {
                NextArrival.text = "";
                return;
            }

            // While the cached time is still in the future, the text already shown stays valid.
            if (nextArrival.HasValue && nextArrival.Value.CompareTo(GameController.Current.TimeController.CurrentTime) > 0) return;

            if (!nextArrival.HasValue)
            {
                nextArrival = contract?.ActiveSchedule?.PrepareTime;

                if (!nextArrival.HasValue)
                {
                    NextArrival.text = "";
                    return;
                }
            }

            // Steps forward by whole periods until the time is no longer before now. For example,
            // with PrepareTime 08:00, a period of 2h and a current time of 13:30, it goes 10:00,
            // 12:00, then 14:00.
            while (nextArrival.Value.CompareTo(GameController.Current.TimeController.CurrentTime) < 0)
            {
                nextArrival += contract.Period;
            }

            // The ticks are turned into a DateTime only to format the time of day, so 14:00 shows
            // as "next at 14:00".
            NextArrival.text = $"next at {new DateTime(nextArrival.Value.Ticks):HH\\:mm}";
        }

        public void SetContract(Contract.Contract contract)
        {
            // The same reference returns early, which keeps the cached arrival time.
            if (this.contract == contract) return;
            this.contract = contract;
            nextArrival = null;

            // The text labels are filled only when Title is assigned; destinations and the reject
            // button are set in either case.
            if (Title != null)
            {
                Title.SetText($"#{contract.ContractNumber}");
                Price.SetText($"{contract.PaymentPerTrain:n0} per train");
                Type.SetText(TrainTypeConfig.Name(contract.TrainType));
            }

            Destinations.DisplayContract(contract);
            Destinations.DisableClick();
            RejectButton.enabled = contract.IsRejectable;
        }

        /// <summary>
        /// Clears the destinations before destroying this row's GameObject.
        /// </summary>
        public void Clear()
        {
            Destinations.Clear();
            Destroy(gameObject);
        }

        [UsedImplicitly]
        public void Reject()
        {
            contractsPanel.RejectClicked(contract);
        }

        [UsedImplicitly]
        public void ShowDetail()
        {
            contractsPanel.ContractClicked(contract);
        }
    }
}
