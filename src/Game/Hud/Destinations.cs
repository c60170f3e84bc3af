/*
 * Builds and maintains the list of Destination lines for a scheduled train, a running train, a
 * prototype train run for a contract, or a bare contract. Each Display method wraps its source in
 * a private Viewable adapter and rebuilds the lines at once. The adapter supplies optional "from"
 * and "continues to" texts, the per-station viewables and the station to focus. Every frame,
 * Update lets the adapter move its highlight and copies its focus station. It rebuilds the lines
 * only when the adapter asks, which only the prototype adapter can do. Clear drops the adapter and
 * destroys all lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contract;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using UnityEngine;

namespace Game.Hud {
    public class Destinations : MonoBehaviour {
        public GameObject DestinationLinePrefab;
        /// <summary>
        /// Copied from the adapter after every rebuild and every Update; null when nothing is
        /// displayed.
        /// </summary>
        public Station StationToFocus;

        /// <summary>
        /// A null Origin or Destination means no leading or trailing text line is created.
        /// </summary>
        private interface Viewable {
            String Origin { get; }
            IEnumerable<Destination.Viewable> StationVisits { get; }
            String Destination { get; }
            Station StationToFocus { get; }
            bool RecreateOnUpdate { get; }

            void UpdateHighlight();
        }

        private Viewable viewable;
        /// <summary>
        /// Lines currently instantiated under this transform, in display order.
        /// </summary>
        private readonly List<Destination> destinationList = new List<Destination>();

        public void Update() {
            viewable?.UpdateHighlight();
            
            StationToFocus = viewable?.StationToFocus;
            // A null adapter counts as no rebuild.
            if (viewable?.RecreateOnUpdate ?? false) {
                RecreateDestinations();
            }
        }
        
        private ScheduledTrain lastScheduledTrain;

        public void DisplayScheduledTrain(ScheduledTrain scheduledTrain) {
            viewable = new ScheduledTrainViewable(scheduledTrain);
            RecreateDestinations();
        }

        private class ScheduledTrainViewable : Viewable {
            private readonly ScheduledTrain scheduledTrain;

            public ScheduledTrainViewable(ScheduledTrain scheduledTrain) {
                this.scheduledTrain = scheduledTrain;
            }

            public string Origin => scheduledTrain.Origin;

            /// <summary>
            /// Each enumeration creates new static line viewables; RecreateDestinations enumerates
            /// once, and static lines never redraw, so this adapter has nothing to highlight.
            /// </summary>
            public IEnumerable<Destination.Viewable> StationVisits =>
                scheduledTrain.Visits.Select(visit => new Destination.StationVisitViewable(visit, true));

            public string Destination => scheduledTrain.Destination;
            public Station StationToFocus => scheduledTrain.FirstStation;
            public bool RecreateOnUpdate => false;

            public void UpdateHighlight() {}
        }

        private Train.Train lastTrain;

        public void DisplayTrain(Train.Train train) {
            // The prototype view is chosen only when the schedule is a prototype and carries a
            // contract; otherwise the plain train view is used, which reads train.Schedule in its
            // constructor.
            viewable = train.Schedule != null && train.Schedule.IsPrototype && train.Schedule.Contract != null ?
                (Viewable) new PrototypeViewable(train) : new TrainViewable(train);
            RecreateDestinations();
        }

        private class TrainViewable : Viewable {
            private readonly Train.Train train;
            /// <summary>
            /// Built once so that highlight flags set later reach the same objects the lines were
            /// given.
            /// </summary>
            private readonly List<Destination.StationVisitViewable> viewables;
            private StationVisit highlighted;

            public TrainViewable(Train.Train train) {
                this.train = train;
                viewables = train.Schedule.Visits.Select(visit => new Destination.StationVisitViewable(visit, false)).ToList();
            }

            public string Origin => train.Schedule.Origin;

            public IEnumerable<Destination.Viewable> StationVisits => viewables;

            /// <summary>
            /// Computes the highlight when none is set yet, so a focus station is available right
            /// after the first rebuild, before any Update.
            /// </summary>
            public Station StationToFocus {
                get {
                    if (highlighted == null) {
                        UpdateHighlight();
                    }
                    return highlighted?.Station;
                }
            }

            public string Destination => train.Schedule.Destination;

            public bool RecreateOnUpdate => false;

            /// <summary>
            /// Moves the bold mark from the previous visit to the next pending one; nothing happens
            /// when the target is unchanged.
            /// </summary>
            public void UpdateHighlight() {
                var toHighlight = ToHighlight();
                if (highlighted == toHighlight) {
                    return;
                }

                if (highlighted != null) {
                    viewables.First(visitViewable => visitViewable.StationVisit.Equals(highlighted)).Highlighted = false;
                }

                if (toHighlight != null) {
                    viewables.First(visitViewable => visitViewable.StationVisit.Equals(toHighlight)).Highlighted = true;
                }

                highlighted = toHighlight;
            }
            
            /// <summary>
            /// Returns the first scheduled visit not matched by a departed stop. For schedule A, B,
            /// C with stops A (departed) and B (not departed), only A is removed, so B is
            /// highlighted; once B departs, C is.
            /// </summary>
            private StationVisit ToHighlight() {
                if (train.Schedule == null) {
                    return null;
                }
                var allScheduled = new List<StationVisit>(train.Schedule.Visits);
                foreach (var doneVisit in train.Stops) {
                    // A stop that hasn't departed matches no visit, so nothing is removed for it;
                    // each departed stop removes at most one visit, so a station scheduled twice
                    // needs two departures.
                    var matchedVisit = allScheduled.FirstOrDefault(scheduledVisit => scheduledVisit.Station == doneVisit.Station && doneVisit.Departed);
                    allScheduled.Remove(matchedVisit);
                }
                return allScheduled.FirstOrDefault();
            }
        }


        public void DisplayContract(Game.Contract.Contract contract) {
            viewable = new ContractViewable(contract);
            RecreateDestinations();
        }

        private class ContractViewable : Viewable {
            private readonly Game.Contract.Contract contract;

            public ContractViewable(Game.Contract.Contract contract) {
                this.contract = contract;
            }

            public String Origin => null;
            /// <summary>
            /// Origin, the mandatory stop when the contract has one, and the destination; nulls are
            /// filtered out, so a contract without a mandatory stop gives two lines.
            /// </summary>
            public IEnumerable<Destination.Viewable> StationVisits => new List<ContractedStationVisit> {
                contract.Origin,
                contract.MandatoryStop,
                contract.Destination
            }.Where(visit => visit != null).Select(visit => new Destination.ContractedStationVisitViewable(visit));

            public string Destination => null;
            public Station StationToFocus => contract.Origin.Station;
            public bool RecreateOnUpdate => false;
            public void UpdateHighlight() {}
        }
        
        
        public void Clear() {
            viewable = null;
            ClearDestinations();
        }

        /// <summary>
        /// Destroys each line's GameObject and its component, then forgets them.
        /// </summary>
        private void ClearDestinations() {
            destinationList.ForEach(destination => {
                Destroy(destination.transform.gameObject);
                Destroy(destination);
            });
            destinationList.Clear();
        }

        /// <summary>
        /// Affects only the existing lines; any later rebuild creates clickable lines again.
        /// </summary>
        public void DisableClick() {
            destinationList.ForEach(destination => destination.DisableClick());
        }

        /// <summary>
        /// Requires a non-null adapter. The separator of the last line is hidden, so separators
        /// only sit between lines.
        /// </summary>
        private void RecreateDestinations() {
            ClearDestinations();

            if (viewable.Origin != null) {
                var originNode = Instantiate(DestinationLinePrefab, transform, false).GetComponent<Destination>();
                originNode.SetCustomDestination("<i>from</i> " + viewable.Origin);
                destinationList.Add(originNode);
            }
            viewable.StationVisits.ForEach(stationVisit => {
                var node = Instantiate(DestinationLinePrefab, transform, false).GetComponent<Destination>();
                node.Init(stationVisit);
                destinationList.Add(node);
            });
            if (viewable.Destination != null) {
                var destinationNode = Instantiate(DestinationLinePrefab, transform, false).GetComponent<Destination>();
                destinationNode.SetCustomDestination("<i>continues to</i> " + viewable.Destination);
                destinationList.Add(destinationNode);
            }
            
            if (destinationList.Any()) {
                destinationList.Last().Separator.gameObject.SetActive(false);
            }
            // Read after the visits were enumerated, because the prototype adapter computes its
            // focus during that enumeration.
            StationToFocus = viewable?.StationToFocus;
        }

        private class PrototypeViewable : Viewable {
            private readonly Train.Train train;

            public PrototypeViewable(Train.Train train) {
                this.train = train;
                // Stop count at construction; RecreateOnUpdate compares against it to notice new
                // stops.
                realStopCount = train.Stops.Count;
            }

            private int realStopCount;

            public String Origin => null;

            public Station StationToFocus { get; private set; }

            /// <summary>
            /// Enumerating has side effects: it resets and recomputes the focus station and the
            /// highlight target. Real stops come first. Then the contract's origin, mandatory stop
            /// and destination are appended as contracted lines when no real stop covers them. For
            /// the focus, the last stop wins if it hasn't departed; otherwise the first appended
            /// contracted line wins.
            /// </summary>
            public IEnumerable<Destination.Viewable> StationVisits {
                get {
                    var viewables = new List<Destination.Viewable>(train.Stops.Select(
                        visit => new Destination.StationVisitViewable(visit, false)
                    ).ToList());

                    ResetFocusHighlight();
                    if (train.Stops.Any() && !train.Stops.Last().Departed) {
                        SetFocusHighlight(viewables.Last());
                    }

                    var contract = train.Schedule.Contract;
                    var remainingStarts = train.Stops.Select(visit => visit.Station).ToList();

                    // Remove takes out one matching station, so each real stop covers at most one
                    // contracted visit. With stops [origin, departed], mandatory stop M and
                    // destination D, the lines are origin, M and D, with focus on M.
                    if (!remainingStarts.Remove(contract.Origin.Station)) {
                        viewables.Add(new Destination.ContractedStationVisitViewable(contract.Origin));
                        SetFocusHighlight(viewables.Last());
                    }

                    if (contract.MandatoryStop != null && !remainingStarts.Remove(contract.MandatoryStop.Station)) {
                        viewables.Add(new Destination.ContractedStationVisitViewable(contract.MandatoryStop));
                        SetFocusHighlight(viewables.Last());
                    }

                    if (!remainingStarts.Remove(contract.Destination.Station)) {
                        viewables.Add(new Destination.ContractedStationVisitViewable(contract.Destination));
                        SetFocusHighlight(viewables.Last());
                    }
                    
                    return viewables;
                }
            }
            
            private Destination.Viewable highlighted;
            private Destination.Viewable toHighlight;
            /// <summary>
            /// Departed state of the last stop at the previous check; null until a state has been
            /// recorded.
            /// </summary>
            private bool? lastDeparted;
            
            public String Destination => null;

            /// <summary>
            /// True when the stop count or the last stop's departed state changed since the last
            /// check. With one stop at construction and lastDeparted null, the first call records
            /// the stop's state and returns true. Later calls return false until it departs or a
            /// stop is added. A count change updates realStopCount but not lastDeparted, so the
            /// next call compares against the older state.
            /// </summary>
            public bool RecreateOnUpdate {
                get {
                    if (realStopCount == train.Stops.Count) {
                        if (!train.Stops.Any() && lastDeparted == null) {
                            return false;
                        }
                        if (train.Stops.Any() && lastDeparted == train.Stops.Last().Departed) {
                            return false;
                        }
                        lastDeparted = train.Stops.Any() && train.Stops.Last().Departed;
                    }

                    realStopCount = train.Stops.Count;
                    return true;
                }
            }

            /// <summary>
            /// Unbolds the previous target and bolds the new one, only when the target changed.
            /// </summary>
            public void UpdateHighlight() {
                if (highlighted == toHighlight) {
                    return;
                }

                if (highlighted != null) {
                    highlighted.Highlighted = false;
                }

                if (toHighlight != null) {
                    toHighlight.Highlighted = true;
                }

                highlighted = toHighlight;
            }

            private void ResetFocusHighlight() {
                StationToFocus = null;
                toHighlight = null;
            }

            /// <summary>
            /// Only the first call after a reset sets the focus station and the highlight target;
            /// later calls leave them as they are.
            /// </summary>
            private void SetFocusHighlight(Destination.Viewable toHighlight) {
                if (StationToFocus == null) {
                    StationToFocus = toHighlight.Station;   
                }
                if (this.toHighlight == null) {
                    this.toHighlight = toHighlight;
                }
            }
        }
    }
}
