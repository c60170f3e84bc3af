/*
 * Lists contracts in one of two views chosen by a slider: new contracts, or those in active-like
 * statuses. Every frame it reconciles a dictionary of row items, keyed by contract number, against
 * the filtered list: known rows are updated, new rows are created, and rows whose number no longer
 * appears are cleared. It also mirrors the controller's auto-accept flag into the toggle and shows
 * a message when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contract;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud.Menu
{
    public class ContractsPanel : MonoBehaviour
    {
        /// <summary>
        /// Statuses shown in the non-new view of the slider.
        /// </summary>
        private static readonly HashSet<ContractStatus> statusesDisplayedAsActive = new HashSet<ContractStatus>
        {
            ContractStatus.ACCEPTED,
            ContractStatus.ACTIVE,
            ContractStatus.TRIAL,
            ContractStatus.FULFILLED
        };

        public ContractController ContractController;
        public ContractsPanelItem ContractsPanelItem;
        public DetailPanel DetailPanel;
        public TextMeshProUGUI ZeroText;
        public GameObject Content;
        public Toggle AutoAcceptContracts;
        public Slider ContractTypeSlider;

        /// <summary>
        /// Keyed by ContractNumber, so each number maps to at most one row.
        /// </summary>
        private readonly Dictionary<int, ContractsPanelItem> showedContracts =
            new Dictionary<int, ContractsPanelItem>();

        /// <summary>
        /// Reused each frame: it starts with every shown number, each displayed contract removes
        /// its own, and whatever remains is stale.
        /// </summary>
        private readonly List<int> nonUpdatedContracts = new List<int>();

        private void Update()
        {
            nonUpdatedContracts.Clear();
            nonUpdatedContracts.AddRange(showedContracts.Keys);
            ContractsToDisplay().ForEach(contract =>
            {
                if (showedContracts.ContainsKey(contract.ContractNumber))
                {
                    showedContracts[contract.ContractNumber].SetContract(contract);
                }
                else
                {
                    // A new row gets only Init this frame; its contract is set through SetContract
                    // on the next frame, when the number is already in the dictionary.
                    ContractsPanelItem panelItem = Instantiate(ContractsPanelItem, Content.transform, false);
                    panelItem.Init(this);
                    showedContracts.Add(contract.ContractNumber, panelItem);
                }

                nonUpdatedContracts.Remove(contract.ContractNumber);
            });

            // The toggle is written only when it differs from the controller's value.
            if (AutoAcceptContracts.isOn != ContractController.AutoAccept)
            {
                AutoAcceptContracts.isOn = ContractController.AutoAccept;
            }

            ZeroText.gameObject.SetActive(!ContractsToDisplay().Any());
            ZeroText.text = AutoAcceptContracts.isOn
                ? "Auto accepting all new contracts."
                : "No contracts available right now. Come back in a while.";

            nonUpdatedContracts.ForEach(contractNumber =>
            {
                showedContracts[contractNumber].Clear();
                showedContracts.Remove(contractNumber);
            });
        }

        private IEnumerable<Contract.Contract> ContractsToDisplay()
        {
            // A slider value within 0.01 of zero shows NEW contracts, and any other value shows
            // the active statuses; for example, 0.005 shows new and 1 shows active.
            return Math.Abs(ContractTypeSlider.value) < 0.01
                ? ContractController.Contracts.Where(contract => contract.Status == ContractStatus.NEW)
                : ContractController.Contracts.Where(contract =>
                    statusesDisplayedAsActive.Contains(contract.Status));
        }

        [UsedImplicitly]
        public void AutoAcceptContractsChanged()
        {
            ContractController.AutoAccept = AutoAcceptContracts.isOn;
        }

        public void RejectClicked(Contract.Contract contract)
        {
            ContractController.Reject(contract);
        }

        public void ContractClicked(Contract.Contract contract)
        {
            DetailPanel.ShowContract(contract);
        }

        /// <summary>
        /// Switches auto-accept off and then hides the toggle, so the user cannot turn it back on
        /// from this panel.
        /// </summary>
        public void DisableAutoAccept()
        {
            AutoAcceptContracts.isOn = false;
            AutoAcceptContracts.gameObject.SetActive(false);
        }
    }
}
