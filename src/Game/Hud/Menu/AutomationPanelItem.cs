/*
 * Drives one row of the automation panel, which edits a single TrainAutomation through a type
 * dropdown, a visit-ordinal dropdown, station, train and semaphore selectors, and a list of child
 * node items, one per automation entry. Assigning TrainAutomation syncs both dropdowns and
 * rebuilds the node items at once. After that, Update polls the model every frame: it shows or
 * hides selectors by type, rebuilds node items when the entry list differs from the previous
 * frame's snapshot, and mirrors the selection state. The type options include only researched
 * types and are refreshed in Awake and on each ResearchComplete event. Every selector click goes
 * through SelectThis, which makes this row the single selected one.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Automation;
using Game.Board;
using JetBrains.Annotations;
using TMPro;
using UIElements;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Game.Hud.Menu
{
    public class AutomationPanelItem : MonoBehaviour
    {
        /// <summary>
        /// Sets the order of the type dropdown; RefreshPossibleTypes walks this list, so option
        /// positions follow it with unresearched types left out.
        /// </summary>
        private static readonly List<TrainAutomation.AutomationType> typeOrder =
            new List<TrainAutomation.AutomationType>
            {
                TrainAutomation.AutomationType.StationDeparture,
                TrainAutomation.AutomationType.StationArrival,
                TrainAutomation.AutomationType.OtherTrainStationDeparture,
                TrainAutomation.AutomationType.OtherTrainStationArrival,
                TrainAutomation.AutomationType.AutoSemaphoreApproach,
                TrainAutomation.AutomationType.OtherTrainAutoSemaphoreApproach
            };

        /// <summary>
        /// The labels also act as lookup keys in OptionToAutomationType and UpdateTypeDropdown, so
        /// each one must be distinct.
        /// </summary>
        private static readonly Dictionary<TrainAutomation.AutomationType, string> typeToText =
            new Dictionary<TrainAutomation.AutomationType, string>
            {
                {TrainAutomation.AutomationType.StationDeparture, "departed from station"},
                {TrainAutomation.AutomationType.StationArrival, "arrived to station"},
                {TrainAutomation.AutomationType.OtherTrainStationDeparture, "other departed from station"},
                {TrainAutomation.AutomationType.OtherTrainStationArrival, "other arrived to station"},
                {TrainAutomation.AutomationType.AutoSemaphoreApproach, "auto semaphore approach"},
                {TrainAutomation.AutomationType.OtherTrainAutoSemaphoreApproach, "other auto semaphore approach"}
            };

        /// <summary>
        /// Every type in typeOrder needs an entry here, or the indexer in RefreshPossibleTypes
        /// throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<TrainAutomation.AutomationType, ResearchController.Research>
            typeToResearch =
                new Dictionary<TrainAutomation.AutomationType, ResearchController.Research>
                {
                    {
                        TrainAutomation.AutomationType.StationDeparture, ResearchController.Research.AutomationStationSameTrain
                    },
                    {
                        TrainAutomation.AutomationType.StationArrival, ResearchController.Research.AutomationStationSameTrain
                    },
                    {
                        TrainAutomation.AutomationType.OtherTrainStationDeparture, ResearchController.Research.AutomationStationOtherTrain
                    },
                    {
                        TrainAutomation.AutomationType.OtherTrainStationArrival, ResearchController.Research.AutomationStationOtherTrain
                    },
                    {
                        TrainAutomation.AutomationType.AutoSemaphoreApproach, ResearchController.Research.AutomaticRouting
                    },
                    {
                        TrainAutomation.AutomationType.OtherTrainAutoSemaphoreApproach, ResearchController.Research.AutomaticRouting
                    }
                };

        public AutomationNodeItem AutomationNodeItem;
        public GameObject NodeItems;
        public SelectObject SelectStation;
        public SelectObject SelectTrain;
        public SelectObject SelectSemaphore;
        public Colors Colors;
        public AutomationController AutomationController;
        public TMP_Dropdown TypeDropdown;
        public TMP_Dropdown SameStationVisitOrdinalNumberDropdown;
        public Image Background;
        public ResearchController ResearchController;
        public GameObject SelectedHint;

        private TrainAutomation trainAutomation;
        private Blinker objectNameBlinker, secondaryObjectNameBlinker;

        /// <summary>
        /// Copy of the entries taken at the end of each Update and compared on the next frame; it
        /// stays null until the first Update, so that frame never triggers a rebuild here.
        /// </summary>
        private List<IAutomationEntry<Railroad.IAutomatable>> lastEntries;

        public TrainAutomation TrainAutomation
        {
            get => trainAutomation;

            set
            {
                trainAutomation = value;
                UpdateSameStationVisitOrdinalNumberDropdown();
                UpdateTypeDropdown();
                RecreateEntries();
            }
        }

        /// <summary>
        /// These assignments replace any inspector values; ResearchController must be set before
        /// RefreshPossibleTypes reads it.
        /// </summary>
        private void Awake()
        {
            Colors = GameController.Current.Colors;
            AutomationController = GameController.Current.AutomationController;
            ResearchController = GameController.Current.ResearchController;
            RefreshPossibleTypes();

            // Registered here and removed in OnDestroy, so a destroyed row no longer receives
            // research events.
            EventManager.StartListening("ResearchComplete", ResearchCompleted, false);
        }

        private void OnDestroy()
        {
            EventManager.StopListening("ResearchComplete", ResearchCompleted);
        }

        private void Update()
        {
            // A row with no automation assigned yet is left untouched.
            if (trainAutomation == null)
                return;

            SelectStation.SelectedText = trainAutomation.Station == null
                ? "No station" : trainAutomation.Station.Name;
            SelectStation.Selecting = trainAutomation.SelectingStation;

            // Only the three other-train types need a second train, so only they show the train
            // selector.
            if (trainAutomation.Type == TrainAutomation.AutomationType.OtherTrainStationArrival
                || trainAutomation.Type == TrainAutomation.AutomationType.OtherTrainStationDeparture
                || trainAutomation.Type == TrainAutomation.AutomationType.OtherTrainAutoSemaphoreApproach)
            {
                SelectTrain.gameObject.SetActive(true);
                SelectTrain.Selecting = trainAutomation.SelectingTrain;
                SelectTrain.SelectedText = trainAutomation.OtherTrain == null
                    ? "No train" : $"Trains {trainAutomation.OtherTrain.ContractNumber}*";
            }
            else
            {
                SelectTrain.gameObject.SetActive(false);
            }

            // Semaphore types swap the station selector for the semaphore selector; every other
            // type shows the station selector.
            if (trainAutomation.Type == TrainAutomation.AutomationType.AutoSemaphoreApproach
                || trainAutomation.Type == TrainAutomation.AutomationType.OtherTrainAutoSemaphoreApproach)
            {
                SelectStation.gameObject.SetActive(false);
                SelectSemaphore.gameObject.SetActive(true);
                SelectSemaphore.Selecting = trainAutomation.SelectingSemaphore;
                SelectSemaphore.SelectedText = trainAutomation.Semaphore == null
                    ? "No semaphore" : trainAutomation.Semaphore.FriendlyName;
            }
            else
            {
                SelectSemaphore.gameObject.SetActive(false);
                SelectStation.gameObject.SetActive(true);
            }

            // SequenceEqual compares in order, so adding, removing or reordering entries all
            // trigger a rebuild, while an unchanged list causes none.
            if (lastEntries != null && !lastEntries.SequenceEqual(trainAutomation.Entries))
            {
                RecreateEntries();
            }

            // A new list rather than a reference, so that in-place changes to Entries show up as a
            // difference on the next frame.
            lastEntries = new List<IAutomationEntry<Railroad.IAutomatable>>(trainAutomation.Entries);
            SelectedHint.gameObject.SetActive(trainAutomation.Selected);

            // Both dropdowns are pushed from the model every frame, so changes made outside this
            // row still appear here.
            UpdateSameStationVisitOrdinalNumberDropdown();
            UpdateTypeDropdown();
            Background.color = trainAutomation.Selected ? Colors.PanelSelectedColor : Color.white;
        }

        public void NewNodeItem(IAutomationEntry<Railroad.IAutomatable> automationEntry)
        {
            AutomationNodeItem newNodeItem =
                Instantiate(AutomationNodeItem, NodeItems.transform, false);
            newNodeItem.AutomationEntry = automationEntry;
        }

        [UsedImplicitly]
        public void AutomationTypeChanged(TMP_Dropdown dropdown)
        {
            // The label is mapped back to a type instead of using the index, because indices shift
            // as research unlocks more options.
            TrainAutomation.AutomationType automationType =
                OptionToAutomationType(dropdown.options[dropdown.value].text);
            trainAutomation.Type = automationType;
            // The ordinal is recalculated because it can depend on the new type.
            trainAutomation.RecalculateSameStationVisitOrdinalNumber();
            SelectThis();
        }

        [UsedImplicitly]
        public void SameStationVisitOrdinalNumberChanged(TMP_Dropdown dropdown)
        {
            // The dropdown is 0-based and the ordinal is 1-based, so index 0 gives ordinal 1;
            // UpdateSameStationVisitOrdinalNumberDropdown does the reverse.
            trainAutomation.SameStationVisitOrdinalNumber = dropdown.value + 1;
        }

        [UsedImplicitly]
        public void SelectStationClicked()
        {
            StartStationSelection();
        }

        [UsedImplicitly]
        public void SelectSemaphoreClicked()
        {
            // The flag is read before SelectThis and its inverse is written afterwards, so each
            // click flips the state the user saw, turning semaphore picking on or off.
            bool selectingSemaphore = trainAutomation.SelectingSemaphore;
            SelectThis();
            trainAutomation.SelectingSemaphore = !selectingSemaphore;
        }

        [UsedImplicitly]
        public void Remove()
        {
            GetComponentInParent<AutomationPanel>().RemoveItem(TrainAutomation);
        }

        /// <summary>
        /// Clears selection on every row of the parent panel, then makes this automation the one
        /// the AutomationController edits.
        /// </summary>
        public void SelectThis()
        {
            GetComponentInParent<AutomationPanel>().DeselectAll();
            AutomationController.CurrentlyEditedAutomation = trainAutomation;
            trainAutomation.Selected = true;
        }

        [UsedImplicitly]
        public void SelectTrainClicked()
        {
            bool selectingTrain = trainAutomation.SelectingTrain;
            SelectThis();
            trainAutomation.SelectingTrain = !selectingTrain;
        }

        public void StartStationSelection()
        {
            bool selectingStation = trainAutomation.SelectingStation;
            SelectThis();
            trainAutomation.SelectingStation = !selectingStation;
        }

        /// <summary>
        /// Only the model changes here; the node item follows on the next Update, when the snapshot
        /// comparison sees the shorter list.
        /// </summary>
        public void RemoveEntry(IAutomationEntry<Railroad.IAutomatable> automationEntry)
        {
            TrainAutomation.Entries.Remove(automationEntry);
        }

        /// <summary>
        /// Reuses existing child node items in order, destroys surplus ones and adds items for
        /// leftover entries. For example, 3 children and 5 entries give 3 rebound and 2 new; 5
        /// children and 2 entries give 2 rebound and 3 destroyed.
        /// </summary>
        private void RecreateEntries()
        {
            IEnumerator<IAutomationEntry<Railroad.IAutomatable>> entriesIterator = trainAutomation.Entries.GetEnumerator();
            foreach (Transform nodeItem in NodeItems.transform)
            {
                if (!entriesIterator.MoveNext())
                {
                    Destroy(nodeItem.gameObject);
                    continue;
                }

                nodeItem.GetComponent<AutomationNodeItem>().AutomationEntry = entriesIterator.Current;
            }

            while (entriesIterator.MoveNext())
            {
                NewNodeItem(entriesIterator.Current);
            }

            // The enumerator is disposed by hand because it is not used inside a foreach or using
            // block.
            entriesIterator.Dispose();
        }

        private void RefreshPossibleTypes()
        {
            // Rebuilds the options from scratch; the selected index is realigned on the next
            // Update by UpdateTypeDropdown.
            TypeDropdown.options.Clear();

            typeOrder.ForEach(type =>
            {
                if (ResearchController.HasResearched(typeToResearch[type]))
                    TypeDropdown.options.Add(new TMP_Dropdown.OptionData(typeToText[type]));
            });
        }

        private TrainAutomation.AutomationType OptionToAutomationType(string text)
        {
            // First throws InvalidOperationException when no label matches.
            return typeToText.First(pair => pair.Value == text).Key;
        }

        private void ResearchCompleted(params object[] args)
        {
            RefreshPossibleTypes();
        }

        private void UpdateSameStationVisitOrdinalNumberDropdown()
        {
            // Ordinal 1 maps to index 0.
            SameStationVisitOrdinalNumberDropdown.value = trainAutomation.SameStationVisitOrdinalNumber - 1;
        }

        private void UpdateTypeDropdown()
        {
            // The option is found by its label, because its position depends on which types are
            // researched; when the label is absent, IndexOf returns -1.
            TMP_Dropdown.OptionData selectedOption = TypeDropdown.options.Find(data =>
                data.text.Equals(typeToText[trainAutomation.Type]));
            TypeDropdown.value = TypeDropdown.options.IndexOf(selectedOption);
        }
    }
}
