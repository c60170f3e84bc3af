/*
 * Records what a player does while editing a contract's TrainAutomation and replays it later. In
 * edit mode, clicks on manual semaphores and switches, and auto semaphore routes drawn or removed,
 * become entries in CurrentlyEditedAutomation through UpdateEntry. At run time, train events pick
 * the matching automations from a contract. For arrival, departure and semaphore approach, that
 * contract is the train's own; for the other-train checks, it is the watching train's.
 * ExecuteAutomation then replays the collected entries in its fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Automation;
using Game.Automation.action;
using Game.Contract;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using UnityEngine;
using UnityEngine.Events;
namespace Game
{
    public class AutomationController : MonoBehaviour
    {
        public InputControl.InputController InputController;
        public ManualRoutingController ManualRoutingController;
        public RoutingController RoutingController;
        public GameController GameController;
        public TrainController TrainController;

        public TrainAutomation CurrentlyEditedAutomation;
        /// <summary>
        /// False whenever no automation is being edited, so callers need no null check of their
        /// own.
        /// </summary>
        public bool SelectingSemaphore => CurrentlyEditedAutomation != null && CurrentlyEditedAutomation.SelectingSemaphore;
        /// <summary>
        /// Path events are observed so that routes built on auto semaphores while editing get
        /// recorded.
        /// </summary>
        private void Awake() {
            EventManager.StartListening("pathCreated", PathCreated);
            EventManager.StartListening("pathDeleted", PathDeleted);
        }

        /// <summary>
        /// A null automation is accepted: input still switches to automation mode, but nothing is
        /// marked Selected.
        /// </summary>
        public void AutomationModeOn(TrainAutomation automation) {
            CurrentlyEditedAutomation = automation;
            InputController.AutomationMode();
            if (CurrentlyEditedAutomation != null) {
                CurrentlyEditedAutomation.Selected = true;
            }
        }
        
        /// <summary>
        /// Only input switches back to routing; CurrentlyEditedAutomation keeps its value.
        /// </summary>
        public void AutomationModeOff() {
            InputController.RoutingMode();
        }

        /// <summary>
        /// The new automation is added to the contract and becomes the edited one at once.
        /// SameStationVisitOrdinalNumber starts at 1, which is compared later against the train's
        /// visit number for the station.
        /// </summary>
        public TrainAutomation NewTrainAutomation(Contract.Contract contract, TrainAutomation.AutomationType automationType) {
            var trainAutomation = new TrainAutomation(automationType) {
                Parent = contract,
                SameStationVisitOrdinalNumber = 1,
            };
            CurrentlyEditedAutomation = trainAutomation;
            contract.Automation.Add(trainAutomation);
            return trainAutomation;
        }

        public void StationClicked(Station station) {
            // The station is only taken while the edited automation is in its station-selecting
            // state.
            if (CurrentlyEditedAutomation == null || !CurrentlyEditedAutomation.SelectingStation) return;
            CurrentlyEditedAutomation.Station = station;
        }
        public void TrainSelected(ScheduledTrain train) {
            if (CurrentlyEditedAutomation == null || !CurrentlyEditedAutomation.SelectingTrain) return;
            // The train's contract is stored rather than the train, because matching later
            // compares OtherTrain with Schedule.Contract.
            CurrentlyEditedAutomation.OtherTrain = train.Contract;
        }
        public void SemaphoreSelected(Semaphore semaphore) {
            // Only auto semaphores can be chosen as the watched semaphore; a manual one is
            // ignored.
            if (CurrentlyEditedAutomation == null || !CurrentlyEditedAutomation.SelectingSemaphore ||
                semaphore.Type is not Semaphore.SemaphoreType.Auto) return;
            CurrentlyEditedAutomation.Semaphore = semaphore;
        }

        public void SemaphoreClicked(Semaphore semaphore) {
            // Auto semaphores are not recorded here; their routes are captured by PathCreated and
            // PathDeleted instead.
            if (CurrentlyEditedAutomation == null) return;
            // set manual semaphore to what user sets is
            if (semaphore.Type is Semaphore.SemaphoreType.Manual) {
                UpdateEntry<ManualSemaphoreAutomationEntry, Node>(semaphore);
                // set whole path with semaphore the same
                if (semaphore.AllocationState is Node.State.Allocated) {
                    // When the manual semaphore holds a path, every switch on it up to the next
                    // semaphore gets its own entry, so replay can rebuild that path's shape.
                    semaphore.PathToNextSemaphore().OfType<Switch>()
                        .ForEach(switchNode =>  UpdateEntry<SwitchAutomationEntry, Node>(switchNode));
                }
            }
        }

        public void SwitchClicked(Switch switchNode) {
            if (CurrentlyEditedAutomation == null) return;
            // set switch shape
            UpdateEntry<SwitchAutomationEntry, Node>(switchNode);
        }

        /// <summary>
        /// Only fires in automation game mode. args[0] is the Path, and its origin must be an auto
        /// semaphore.
        /// </summary>
        private void PathCreated(object[] args) {
            if (CurrentlyEditedAutomation == null || GameController.CurrentGameMode is not GameController.GameMode.Automation)
                return;
            var path = (Path)args[0];
            if (path.Origin == null || path.Origin.Type is not Semaphore.SemaphoreType.Auto) return;
            var semaphoreAutomationEntry =
                UpdateEntry<AutoSemaphoreAutomationEntry, Node>(path.Origin);
            // The destination is kept so that replay can rebuild the same route from the origin.
            semaphoreAutomationEntry.Connection = path.Destination;
        }

        public void ChangeTrainDirection() {
            if (CurrentlyEditedAutomation == null || GameController.CurrentGameMode is not GameController.GameMode.Automation)
                return;
            // The action of an existing direction entry is reused, so UpdateEntry finds that entry
            // by Equals and no second one is added. Only the first call creates a new
            // ChangeDirectionAction.
            UpdateEntry<TrainChangeDirectionEntry, ChangeDirectionAction>(CurrentlyEditedAutomation.Entries
                    .OfType<TrainChangeDirectionEntry>().FirstOrDefault()?.Obj ?? new ChangeDirectionAction());
        }

        /// <summary>
        /// Deleting a path updates the same entry as creating one, and like PathCreated only for
        /// an auto semaphore; a semaphore that held no route gives no path.
        /// </summary>
        private void PathDeleted(object[] args) {
            if (CurrentlyEditedAutomation == null || GameController.CurrentGameMode is not GameController.GameMode.Automation)
                return;
            var path = (Path)args[0];
            if (path?.Origin == null || path.Origin.Type is not Semaphore.SemaphoreType.Auto) return;
            var semaphoreAutomationEntry =
                UpdateEntry<AutoSemaphoreAutomationEntry, Node>(path.Origin);
            semaphoreAutomationEntry.Connection = path.Destination;
        }

        /// <summary>
        /// Keeps at most one entry of type T per object. A match by Equals on GetObj only has
        /// UpdateState called on it. Otherwise T is built by reflection, which requires T to have a
        /// constructor taking the object. It is then cast to the list's entry type.
        /// </summary>
        private T UpdateEntry<T, TV>(TV n, params object[] args) where T : IAutomationEntry<TV> where TV : IAutomatable {
            var entry = CurrentlyEditedAutomation.Entries.OfType<T>()
                .FirstOrDefault(entry => Equals(entry.GetObj(), n));
            if (entry == null) {
                var newEntry = (T)Activator.CreateInstance(typeof(T), n);
                CurrentlyEditedAutomation.Entries.Add((IAutomationEntry<IAutomatable>)newEntry);
                return newEntry;
            }
            entry.UpdateState();
            return entry;
        }
        /// <summary>
        /// The automations searched belong to otherTrain's contract and watch stoppedTrain's
        /// contract at this track's station. The matched entries are then executed on stoppedTrain.
        /// </summary>
        public void TrainArrivedCheckOther(Train.Train stoppedTrain, Train.Train otherTrain, Track track) {
            if (stoppedTrain.Schedule?.Contract == null) return;
            if (otherTrain.Schedule?.Contract?.Automation == null) return;
            var automationEntries = otherTrain.Schedule.Contract.Automation
                // get only otherTrainStation automations with entries
                .Where(trainAutomation => trainAutomation.Type == TrainAutomation.AutomationType.OtherTrainStationArrival &&
                                          trainAutomation.Entries.Any())
                // filter off empty stations or train
                .Where(trainAutomation => trainAutomation.Station != null && trainAutomation.OtherTrain != null)
                // station and other train equals
                .Where(trainAutomation => trainAutomation.Station.Equals(track.Station) && trainAutomation.OtherTrain.Equals(stoppedTrain.Schedule.Contract))
                .Where(trainAutomation => trainAutomation.SameStationVisitOrdinalNumber ==
                                          stoppedTrain.SameStationVisitOrdinalNumber(stoppedTrain.LastStation))
                .SelectMany(trainAutomation => trainAutomation.Entries)
                .ToList();
            ExecuteAutomation(automationEntries, stoppedTrain);
        }
        
        
        /// <summary>
        /// Same selection as TrainArrivedCheckOther, but for OtherTrainStationDeparture
        /// automations, with the entries acting on departedTrain.
        /// </summary>
        public void TrainDepartedCheckOther(Train.Train departedTrain, Train.Train otherTrain, Track track) {
            if (departedTrain.Schedule?.Contract == null) return;
            if (otherTrain.Schedule?.Contract?.Automation == null) return;
            var automationEntries = otherTrain.Schedule.Contract.Automation
                // get only otherTrainStation automations with entries
                .Where(trainAutomation => trainAutomation.Type == TrainAutomation.AutomationType.OtherTrainStationDeparture &&
                                          trainAutomation.Entries.Any())
                // filter off empty stations or train
                .Where(trainAutomation => trainAutomation.Station != null && trainAutomation.OtherTrain != null)
                // station and other train equals
                .Where(trainAutomation => trainAutomation.Station.Equals(track.Station) && trainAutomation.OtherTrain.Equals(departedTrain.Schedule.Contract))
                .Where(trainAutomation => trainAutomation.SameStationVisitOrdinalNumber ==
                                          departedTrain.SameStationVisitOrdinalNumber(departedTrain.LastStation))
                .SelectMany(trainAutomation => trainAutomation.Entries)
                .ToList();
            ExecuteAutomation(automationEntries, departedTrain);
        }


        public void TrainArrived(Train.Train train, Track track) {
            // Comparing with true covers a null schedule, contract or list as well as an empty
            // list.
            if (train.Schedule?.Contract?.Automation?.Any() != true) return;
            var automation = train.Schedule.Contract.Automation;
            // first remove entries with removed nodes. 
            automation.ForEach(RemoveInvalidEntries);
            var automationEntries = automation
                // get only station automations with entries
                .Where(trainAutomation => trainAutomation.Type == TrainAutomation.AutomationType.StationArrival &&
                                          trainAutomation.Entries.Any())
                .Where(trainAutomation => trainAutomation.Station != null &&
                                          trainAutomation.Station.Equals(track.Station))
                .Where(trainAutomation => trainAutomation.SameStationVisitOrdinalNumber ==
                                          train.SameStationVisitOrdinalNumber(train.LastStation))
                .SelectMany(trainAutomation => trainAutomation.Entries)
                .ToList();
            ExecuteAutomation(automationEntries, train);
        }
        /// <summary>
        /// Mirrors TrainArrived, but selects StationDeparture automations.
        /// </summary>
        public void TrainDeparted(global::Game.Train.Train train, Track track) {
            if (train.Schedule?.Contract?.Automation?.Any() != true) return;
            var automation = train.Schedule.Contract.Automation;
            // first remove entries with removed nodes. 
            automation.ForEach(RemoveInvalidEntries);
            var automationEntries = automation
                // get only station automations with entries
                .Where(trainAutomation => trainAutomation.Type == TrainAutomation.AutomationType.StationDeparture &&
                                          trainAutomation.Entries.Any())
                .Where(trainAutomation => trainAutomation.Station != null &&
                                          trainAutomation.Station.Equals(track.Station))
                .Where(trainAutomation => trainAutomation.SameStationVisitOrdinalNumber ==
                                          train.SameStationVisitOrdinalNumber(train.LastStation))
                .SelectMany(trainAutomation => trainAutomation.Entries)
                .ToList();
            ExecuteAutomation(automationEntries, train);
        }

        /// <summary>
        /// Approach automations are matched by semaphore alone, with no visit ordinal. Any
        /// automation whose LastFiredFor equals this train is skipped.
        /// </summary>
        public void SemaphoreApproachCheck(Train.Train train, Semaphore semaphore) {
            if (train.Schedule?.Contract?.Automation?.Any() != true) return;
            var automation = train.Schedule.Contract.Automation;
            // The same pruning of destroyed objects as on arrival runs first.
            automation.ForEach(RemoveInvalidEntries);
            var automationEntries = automation
                // get only semaphore approach automations with entries
                .Where(trainAutomation => trainAutomation.Type == TrainAutomation.AutomationType.AutoSemaphoreApproach &&
                                          trainAutomation.Entries.Any())
                .Where(trainAutomation => trainAutomation.Semaphore != null &&
                                          trainAutomation.Semaphore.Equals(semaphore))
                .Where(trainAutomation => !train.Equals(trainAutomation.LastFiredFor))
                .SelectMany(trainAutomation => trainAutomation.Entries)
                .ToList();
            ExecuteAutomation(automationEntries, train);
        }
        
        /// <summary>
        /// Matches the other train's OtherTrainAutoSemaphoreApproach automations that watch
        /// approachingTrain's contract on this semaphore. Skipped when LastFiredFor equals
        /// otherTrain, and actions act on approachingTrain.
        /// </summary>
        public void SemaphoreApproachOtherCheck(global::Game.Train.Train approachingTrain, global::Game.Train.Train otherTrain, Semaphore semaphore) {
            if (approachingTrain.Schedule?.Contract == null) return;
            if (otherTrain.Schedule?.Contract?.Automation == null) return;
            var automationEntries = otherTrain.Schedule.Contract.Automation
                // get only otherTrainAutoSemaphoreApproach automations with entries
                .Where(trainAutomation => trainAutomation.Type == TrainAutomation.AutomationType.OtherTrainAutoSemaphoreApproach &&
                                          trainAutomation.Entries.Any())
                // filter off empty semaphore or train, semaphore and other train the same
                .Where(trainAutomation => trainAutomation.Semaphore != null && trainAutomation.OtherTrain != null
                                                                            && trainAutomation.Semaphore.Equals(semaphore)
                                                                            && trainAutomation.OtherTrain.Equals(approachingTrain.Schedule.Contract))
                .Where(trainAutomation => !otherTrain.Equals(trainAutomation.LastFiredFor))
                .SelectMany(trainAutomation => trainAutomation.Entries)
                .ToList();
            ExecuteAutomation(automationEntries, approachingTrain);
        }

        /// <summary>
        /// Fixed order: direction changes, then manual semaphores are released, switches reshaped,
        /// manual semaphores set to their recorded state, and auto semaphore routes built or
        /// cleared. Releasing first lets switches held by a semaphore path become Free so they
        /// can be reshaped.
        /// </summary>
        private void ExecuteAutomation(List<IAutomationEntry<IAutomatable>> automationEntries, Train.Train train) {
            // Each direction entry flips the train once, so two such entries would flip it twice.
            automationEntries.OfType<TrainChangeDirectionEntry>()
                .ForEach(entry => {
                    train.ForceChangeDirection();
                });
            // semaphore entries
            automationEntries.OfType<ManualSemaphoreAutomationEntry>()
                .ForEach(entry => {
                    if (entry.Obj is not Semaphore { Type: Semaphore.SemaphoreType.Manual }) {
                        return;
                    }
                    // Every manual semaphore in the list is released here, whatever state its
                    // entry records. The later pass puts it back.
                    ManualRoutingController.DeallocateSemaphore((Semaphore)entry.Obj);
                });
            
            // switch entries (only manual have states)
            automationEntries.OfType<SwitchAutomationEntry>()
                .ForEach(entry => {
                    // A switch that is not Free is skipped, so a switch held by another route
                    // keeps its current shape.
                    if (entry.Obj.AllocationState is not Node.State.Free) {
                        return;
                    }
                    // update switches shape
                    ((Switch)entry.Obj).SetConnected(entry.Connected[0], entry.Connected[1]);
                    // Runs after each switch, so the semaphore allocation matches the new shape
                    // before the next entry.
                    ManualRoutingController.RefreshSemaphoreAllocation();
                });
            
            // allocate/deallocate manual semaphores
            automationEntries.OfType<ManualSemaphoreAutomationEntry>()
                .ForEach(entry => {
                    if (entry.Obj is not Semaphore { Type: Semaphore.SemaphoreType.Manual }) {
                        return;
                    }
                    // Semaphores already in the recorded state are left alone.
                    if (entry.Obj.AllocationState == entry.State) {
                        return;
                    }
                    if (entry.State == Node.State.Allocated) {
                        ManualRoutingController.AllocateSemaphore((Semaphore)entry.Obj);
                    } else {
                        ManualRoutingController.DeallocateSemaphore((Semaphore)entry.Obj);
                    }
                });
            // semaphore connections
            automationEntries.OfType<AutoSemaphoreAutomationEntry>()
                .ForEach(entry => {
                    if (((Semaphore)entry.Obj).Type is not Semaphore.SemaphoreType.Auto) {
                        return;
                    }
                    // No action is taken when the route's allocation already matches the recorded
                    // state.
                    if (entry.Obj.AllocationState == entry.SemaphoreState) {
                        return;
                    }
                    if (entry.SemaphoreState == Node.State.Allocated) {
                        // An allocated entry with no recorded destination cannot rebuild a route,
                        // so it is skipped.
                        if (entry.Connection == null) return;
                        // The route is built as if a player had selected the origin and then the
                        // destination. The selection is then cleared so no partial selection is
                        // left behind.
                        RoutingController.NodeSelectedForRoute((Semaphore)entry.Obj);
                        RoutingController.NodeSelectedForRoute(entry.Connection);
                        RoutingController.ClearSelection(false);
                    } else {
                        RoutingController.DeletePathFromSemaphore((Semaphore)entry.Obj);
                    }
                });
        }

        /// <summary>
        /// Drops entries whose object reports IsDestroyed, so replay does not act on removed nodes.
        /// </summary>
        private static void RemoveInvalidEntries(TrainAutomation automation) {
            automation.Entries.RemoveAll(entry => entry.GetObj().IsDestroyed());
        }
    }
}
