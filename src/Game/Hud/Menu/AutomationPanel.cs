/*
 * Lists the automations of one contract as AutomationPanelItem children of ItemsHolder, one item
 * per entry of Contract.Automation, in list order. Setting Contract rebuilds the items at once.
 * After that, Update keeps a copy of the list and rebuilds whenever the live list differs from the
 * copy, so edits made elsewhere show up on the next frame. RemoveItem only edits the list and
 * leaves the items to that check.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Automation;
using Game.Contract;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;

namespace Game.Hud.Menu
{
    public class AutomationPanel : MonoBehaviour
    {
        public AutomationPanelItem AutomationPanelItem;
        public AutomationController AutomationController;
        public GameObject ItemsHolder;
        public TextMeshProUGUI TrainName;
        
        private Contract.Contract contract;
        private List<TrainAutomation> trainAutomations;

        public Contract.Contract Contract
        {
            get => contract;
            set
            {
                contract = value;
                RecreateItems();
            }
        }

        private void Update()
        {
            if(Contract == null)
                return;
            
            TrainName.text = Contract.ContractNumber.ToString();
            
            // SequenceEqual compares both order and element equality, so a reorder also triggers a
            // rebuild; the copy stays null until the first Update runs with a contract.
            if (trainAutomations != null && !trainAutomations.SequenceEqual(Contract.Automation))
                RecreateItems();
            
            trainAutomations = new List<TrainAutomation>(Contract.Automation);
        }

        [UsedImplicitly]
        public void NewEntryClicked()
        {
            // The item is created here directly, so station selection can start on it at once.
            var trainAutomation = AutomationController.NewTrainAutomation(Contract, TrainAutomation.AutomationType.StationDeparture);
            var automation = NewAutomation(trainAutomation);
            automation.StartStationSelection();
        }

        public void RemoveItem(TrainAutomation trainAutomation)
        {
            Contract.Automation.Remove(trainAutomation);
            AutomationController.CurrentlyEditedAutomation = null;

            // The items are rebuilt only on the next Update, so the first remaining automation is
            // taken from the list, not from the first item.
            if (trainAutomation.Selected && Contract.Automation.Any())
                Contract.Automation.First().Selected = true;
        }

        private AutomationPanelItem NewAutomation(TrainAutomation trainAutomation)
        {
            var autom = Instantiate(AutomationPanelItem, ItemsHolder.transform, false);
            autom.TrainAutomation = trainAutomation;
            return autom;
        }

        private void RecreateItems()
        {
            if(Contract == null)
                return;
            
            // Existing children are reused in order: with 3 children and 2 automations the third
            // child is destroyed, and with 1 child and 3 automations the child is reused and 2 new
            // items are added. Destroy takes effect at the end of the frame, so destroying
            // children does not disturb the loop over them.
            var itemsIterator = Contract.Automation.GetEnumerator();
            foreach (Transform item in ItemsHolder.transform)
            {
                if (!itemsIterator.MoveNext())
                    Destroy(item.gameObject);
                else
                {
                    var automPanelItem = item.GetComponent<AutomationPanelItem>();
                    // A null entry leaves the child's automation as it was.
                    if (itemsIterator.Current != null && !itemsIterator.Current.Equals(automPanelItem.TrainAutomation))
                        automPanelItem.TrainAutomation = itemsIterator.Current;
                }
            }

            while (itemsIterator.MoveNext())
                NewAutomation(itemsIterator.Current);
            
            itemsIterator.Dispose();
        }

        public void DeselectAll()
        {
            Contract.Automation.ForEach(automation => automation.Selected = false);
        }
    }
}
