/*
 * Holds one automation rule of a contract: its type decides which of a station, another train's
 * contract and a semaphore must be chosen, and Entries lists the objects and actions attached to
 * it. Selected and the three Selecting properties form a small selection state machine. Assigning
 * a chosen object clears its flag, and StartObjectSelection moves on to the next object still
 * missing, in the order station, train, semaphore. Setting the station also renumbers the rule
 * among its parent's rules. The nested SavedTrainAutomation stores all of this as references and
 * rebuilds it, restoring the parent last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contract;
using Game.Railroad;
using Game.Train;

namespace Game.Automation
{
    public class TrainAutomation
    {
        /// <summary>
        /// Types naming a Station need a station, types naming OtherTrain need another train's
        /// contract, and types naming AutoSemaphore need a semaphore. OtherTrainStationArrival, for
        /// example, asks first for the station and then for the train.
        /// </summary>
        public enum AutomationType
        {
            StationDeparture,
            StationArrival,
            OtherTrainStationDeparture,
            OtherTrainStationArrival,
            AutoSemaphoreApproach,
            OtherTrainAutoSemaphoreApproach,
        }

        public Contract.Contract Parent;

        /// <summary>
        /// Tells apart rules of the same type at the same station within one contract; the first is
        /// 1, as Train.SameStationVisitOrdinalNumber counts visits.
        /// </summary>
        public int SameStationVisitOrdinalNumber;

        private Station station;

        public Station Station
        {
            get => station;
            set
            {
                station = value;
                // The flag is cleared before StartObjectSelection so that selection moves on to
                // the train or semaphore when the type needs one.
                SelectingStation = false;
                StartObjectSelection();
                RecalculateSameStationVisitOrdinalNumber();
            }
        }

        private bool selectingStation;

        public bool SelectingStation
        {
            get => selectingStation;
            set
            {
                // Setting true marks the rule selected and clears the other two flags, so at most
                // one of the three is on after any setter runs. Setting false clears only this
                // flag.
                selectingStation = value;
                if (value)
                {
                    selected = true;
                    ClearSelectingFlags();
                    selectingStation = true;
                }
            }
        }

        private Contract.Contract otherTrain;

        public Contract.Contract OtherTrain
        {
            get => otherTrain;
            set
            {
                otherTrain = value;
                SelectingTrain = false;
                StartObjectSelection();
            }
        }

        private bool selectingTrain;

        public bool SelectingTrain
        {
            get => selectingTrain;
            set
            {
                selectingTrain = value;
                if (value)
                {
                    selected = true;
                    ClearSelectingFlags();
                    selectingTrain = true;
                }
            }
        }

        private Semaphore semaphore;

        public Semaphore Semaphore
        {
            get => semaphore;
            set
            {
                semaphore = value;
                SelectingSemaphore = false;
                StartObjectSelection();
            }
        }

        /// <summary>
        /// Saved and restored through SavedTrainAutomation as a train reference.
        /// </summary>
        public Train.Train LastFiredFor;

        private bool selectingSemaphore;

        public bool SelectingSemaphore
        {
            get => selectingSemaphore;
            set
            {
                selectingSemaphore = value;
                if (value)
                {
                    selected = true;
                    ClearSelectingFlags();
                    selectingSemaphore = true;
                }
            }
        }

        private bool selected;

        public bool Selected
        {
            get => selected;
            set
            {
                // Setting true starts selection of the first missing object. Setting false drops
                // every selecting flag but keeps the objects already chosen.
                selected = value;
                if (selected)
                {
                    StartObjectSelection();
                }
                else
                {
                    ClearSelectingFlags();
                }
            }
        }

        public TrainAutomation.AutomationType Type;

        /// <summary>
        /// Entries whose Save returns null are left out when the rule is saved.
        /// </summary>
        public List<IAutomationEntry<IAutomatable>> Entries = new();

        public TrainAutomation(TrainAutomation.AutomationType automationType)
        {
            Type = automationType;
        }

        private void ClearSelectingFlags()
        {
            selectingSemaphore = false;
            selectingStation = false;
            selectingTrain = false;
        }

        private void StartObjectSelection()
        {
            // Each flag lists the types that need that object. The first needed object that is
            // still null gets its selecting flag, and when every needed object is set nothing
            // changes.
            var selectStation = Type is TrainAutomation.AutomationType.StationArrival or TrainAutomation.AutomationType.StationDeparture or TrainAutomation.AutomationType.OtherTrainStationArrival or TrainAutomation.AutomationType.OtherTrainStationDeparture; 
            var selectTrain = Type is TrainAutomation.AutomationType.OtherTrainStationArrival or TrainAutomation.AutomationType.OtherTrainStationDeparture or TrainAutomation.AutomationType.OtherTrainAutoSemaphoreApproach;
            var selectSemaphore = Type is TrainAutomation.AutomationType.AutoSemaphoreApproach or TrainAutomation.AutomationType.OtherTrainAutoSemaphoreApproach;
            if (selectStation && Station == null)
            {
                SelectingStation = true;
            }
            else if (selectTrain && OtherTrain == null)
            {
                SelectingTrain = true;
            }
            else if (selectSemaphore && Semaphore == null)
            {
                SelectingSemaphore = true;
            }
        }

        /// <summary>
        /// One more than the highest number among the parent's other rules with the same type and
        /// station. Given siblings numbered 1 and 2, this becomes 3. With none, Max over int?
        /// returns null, null + 1 stays null, and ?? gives 1. Without a Parent the value is left
        /// unchanged.
        /// </summary>
        public void RecalculateSameStationVisitOrdinalNumber()
        {
            if (Parent == null)
            {
                return;
            }

            // Siblings are matched by comparing Station with ==, so rules without a station are
            // numbered together as one group.
            SameStationVisitOrdinalNumber =
                 Parent.Automation.Where(trainAutomation => trainAutomation != this)
                        .Where(trainAutomation => trainAutomation.Type == Type)
                        .Where(trainAutomation => trainAutomation.Station == Station)
                        .ToList()
                        .Max(trainAutomation => (int?) trainAutomation.SameStationVisitOrdinalNumber) + 1 ?? 1;
        }

        [System.Serializable]
        public class SavedTrainAutomation
        {
            private readonly Contract.Contract.SavedContractReference parent;
            private readonly AutomationType type;
            private readonly SavedStationReference station;
            private readonly int sameStationVisitOrdinalNumber;
            private readonly List<SavedAutomationEntry> entries;
            private readonly Contract.Contract.SavedContractReference otherTrain;
            private readonly SavedNodeReference semaphore;
            private readonly Train.Train.SavedTrainReference lastFiredFor;

            /// <summary>
            /// Marked NonSerialized, so it is set only on an instance built from a live rule and is
            /// null after deserializing.
            /// </summary>
            [NonSerialized]
            private readonly TrainAutomation original;


            public SavedTrainAutomation(TrainAutomation trainAutomation)
            {
                parent = new Contract.Contract.SavedContractReference(trainAutomation.Parent);
                type = trainAutomation.Type;
                // Unset optional objects are stored as null references, and Load checks each one
                // or passes it through as null.
                station = trainAutomation.Station == null ? null : new SavedStationReference(trainAutomation.Station);
                sameStationVisitOrdinalNumber = trainAutomation.SameStationVisitOrdinalNumber;
                if (trainAutomation.OtherTrain != null)
                {
                    otherTrain = new Contract.Contract.SavedContractReference(trainAutomation.OtherTrain);
                }
                entries = trainAutomation.Entries.Select(entry => entry.Save())
                    .Where(entry => entry != null)
                    .ToList();

                original = trainAutomation;

                semaphore = trainAutomation.Semaphore == null ? null : new SavedNodeReference(trainAutomation.Semaphore);
                lastFiredFor = trainAutomation.LastFiredFor == null ? null : new Train.Train.SavedTrainReference(trainAutomation.LastFiredFor);
            }

            public TrainAutomation Load()
            {
                // Parent is still null while the initializer runs, so the Station setter skips
                // renumbering and keeps the saved ordinal assigned right after it. The setters
                // still run StartObjectSelection, so a needed object that is still null gets its
                // selecting flag set.
                var automation = new TrainAutomation(type)
                {
                    Station = station?.Load(),
                    SameStationVisitOrdinalNumber = sameStationVisitOrdinalNumber,
                    Entries = entries.Select(AutomationEntryLoader.Load).ToList(),
                    Semaphore = (Semaphore) semaphore?.GetNode()
                };
                if (otherTrain != null)
                {
                    // Contract and train references resolve through GameController.Current, whose
                    // controllers must exist before Load.
                    automation.OtherTrain = otherTrain.Load(GameController.Current.ContractController);
                }

                if (lastFiredFor != null)
                {
                    automation.LastFiredFor = lastFiredFor.Load(GameController.Current.TrainController);
                }

                // Assigning the field does not renumber the rule;
                // RecalculateSameStationVisitOrdinalNumber has to be called explicitly for that.
                automation.Parent = parent.Load(GameController.Current.ContractController);

                return automation;
            }
        }
    }
}
