/*
 * Simulates one train on the railroad graph. InitTrain places it on a single track and copies the
 * schedule's vehicles. Each Move call then rebuilds the set of stop reasons from what lies within
 * braking distance ahead (track ends, semaphores, autoblocks, stations, other trains) and speeds
 * up or brakes toward the lowest speed limit that applies. Position is the occupied-node list
 * (head first), HeadPosition on the head node, and the Point the head moves towards; reversing
 * flips all three together with the vehicle order. Actual visits build up in Stops and are matched
 * to the schedule's visits by station and ordinal, and stop reasons are copied between a HashSet
 * and a list around Unity serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Railroad;
using Game.Schedule;
using UnityEngine;

namespace Game.Train
{
    public class Train : ScriptableObject, ISerializationCallbackReceiver
    {
        /// <summary>
        /// Assigned a fresh Guid in InitTrain; SavedTrainReference and ToString identify the train
        /// by it.
        /// </summary>
        public string Uuid;
        
        public ScheduledTrain Schedule;
        public float HeadPosition;

        /// <summary>
        /// Every vehicle counts as one piece, so 4 vehicles give 4 * TrainMetrics.PieceLength.
        /// </summary>
        public float Length => Vehicles.Count * TrainMetrics.PieceLength;
        public List<Vehicle> Vehicles;

        /// <summary>
        /// A HashSet is not serialized by Unity, so OnBeforeSerialize and OnAfterDeserialize copy
        /// it through StopReasonsSerialized. Any entry at all forces the target speed to zero.
        /// </summary>
        [NonSerialized]
        public HashSet<StopReason> StopReasons;
        public List<StopReason> StopReasonsSerialized;

        /// <summary>
        /// The end point of the head node that the train moves towards; SegmentsAhead searches in
        /// this direction.
        /// </summary>
        public Point HeadsTowards;
        /// <summary>
        /// Visits actually made, in order, as opposed to the planned Schedule.Visits.
        /// </summary>
        public List<StationVisit> Stops;
        public float CurrentSpeed;
        public float TargetSpeed { get; set; }
        public bool AllVisitsOnTime { get; set; }

        public float MaxSpeed => Schedule.MaxSpeed;
        
        private const float MaxAcceleration = 1f; // m/s^2
        /// <summary>
        /// Reversing is allowed only below 0.05; ChangeDirection defers the reversal through
        /// StopReason.Reversing above that.
        /// </summary>
        private bool SpeedsAllowingReversing => CurrentSpeed < 0.05;

        public List<Node> occupiedNodes = new List<Node>();

        /// <summary>
        /// Assigning a list notifies nodes of the change: nodes new to the list get ReceiveTrain,
        /// then nodes no longer in it get ReleaseTrain. Nodes in both lists get neither call.
        /// ChangeDirectionInternal reverses the backing list in place, which skips these calls
        /// because the set of nodes stays the same.
        /// </summary>
        public List<Node> OccupiedNodes
        {
            get => occupiedNodes;
            set
            {
                var oldOccupiedNodes = occupiedNodes;
                occupiedNodes = value;
                foreach (var node in value.Where(node => !oldOccupiedNodes.Contains(node)))
                    node.ReceiveTrain(this);
                foreach (var node in oldOccupiedNodes.Where(node => !value.Contains(node)))
                    node.ReleaseTrain(this);
            }
        }
        
        public Node Head => occupiedNodes?.First(); // track (or sink) we are occupying at the front edge
        /// <summary>
        /// Null when the last occupied node is not a Connection, so Head == Tail holds only when a
        /// single Connection is occupied.
        /// </summary>
        public Node Tail => occupiedNodes?.Last() as Connection; // track we are occupying at the back edge
          
        public BoardTrain BoardTrain;
        public bool AdHoc;

        public OperationMode OperationMode;

        public bool Disposed; // will this train be ghostly deleted after Move()?

        [NonSerialized]
        public float LastMessageTime;
        /// <summary>
        /// Head position that centers the train on a single node. Example: head node 100 long,
        /// train 40 long gives (100 + 40) / 2 = 70, so the train covers 30..70. If the train is
        /// longer than the node, or spans several nodes, the head sits at the node's far end.
        /// </summary>
        private float CenteredStopHeadPosition
        {
            get
            {
                return Head != Tail ? Head.Length : Length > Head.Length ? Head.Length : (Head.Length + Length) / 2;
            }
        }

        [SerializeField]
        public int CurrentStopIndex;
        
        /// <summary>
        /// Read from the first occupied Connection: its end point opposite HeadsTowards, so it
        /// needs at least one occupied Connection.
        /// </summary>
        public Point BacksFrom => occupiedNodes.OfType<Connection>().First().OppositePoint(HeadsTowards);
        public RailroadDirection Direction => occupiedNodes.OfType<Connection>().First().HeadingFrom(BacksFrom);

        /// <summary>
        /// Must be called once, on a fresh instance; a second call throws because Schedule is
        /// already set.
        /// </summary>
        public void InitTrain(ScheduledTrain schedule, Track track, BoardTrain boardTrain)
        {
            // to make sure we are unique under all circumstances - mainly file sharing
            Uuid = Guid.NewGuid().ToString();
            
            if (Schedule != null) throw new Exception("Train already initialized.");
            OccupiedNodes = new List<Node> {track};
            Schedule = schedule;
            StopReasons = new HashSet<StopReason>();
            
            // The first visit's Direction decides which way the train faces. HeadsTowards is the
            // single end point from which heading gives the opposite direction; Single throws if
            // no end point or more than one matches.
            if (!Schedule.Visits.First().Direction.HasValue)
            {
                throw new Exception("Invalid configuration - first stop does not contain Direction");
            }
            HeadsTowards = track.EndPoints.Single(point => track.HeadingFrom(point) == 
                                                           Schedule.Visits.First().Direction?.Opposite());
            Stops = new List<StationVisit>();
            
            BoardTrain = boardTrain;
            boardTrain.Train = this;

            // Vehicles must be set before CenteredStopHeadPosition, because that property reads
            // Length.
            Vehicles = Vehicle.DeepCopy(schedule.Vehicles);
            if (track.IsSinkTrack)
            {
                var headPosition = CenteredStopHeadPosition;
                // With deceleration 1 m/s^2 a train at speed v stops in v^2 / 2, so this speed
                // brakes to a halt exactly SafetyMargin short of the centered position. Example:
                // centered 60, margin 10 gives sqrt(100) = 10 m/s.
                CurrentSpeed = (float)Math.Sqrt(2 * (headPosition - TrainMetrics.SafetyMargin));
                CurrentSpeed = Math.Min(CurrentSpeed, MaxSpeed);
            }
            else
            {
                HeadPosition = CenteredStopHeadPosition;
                BoardTrain.Refresh();
            }

            AllVisitsOnTime = true;
        }

        // find if there is any remaining unvisited station point scheduled
        StationVisit ScheduledUnvisited(Node node)
        {
            if (!(node is Track)) return null;
            var track = (Track) node;
            if (track.Station == null) return null;
            var station = track.Station;
            
            var scheduledVisits = Schedule.Visits.Count(stop => stop.Station == station);
            var doneVisits = Stops.Count(stop => stop.Station == station);

            if (doneVisits >= scheduledVisits) return null;
            if (Stops.Any() && Stops.Last().Station == station) return null;

            var unvisited = Schedule.Visits.Where(stop => Equals(stop.Station, station)).Skip(doneVisits).ToList();
            return unvisited.FirstOrDefault();
        }

        // if true, station should be visited despite not being in schedule
        public bool ImplicitUnvisited(Node node)
        {
            // train has no schedule or the schedule does not have any implicit unvisited stops, no implicit stop points
            if (Schedule?.Contract == null) return false;
            // Implicit stops apply only to prototype schedules whose contract asks to stop at
            // every station.
            if (!Schedule.IsPrototype) return false;
            if (!Schedule.Contract.StopsAtEveryStation) return false;

            // if this is not a station track, no implicit stop
            if (!(node is Track)) return false;
            var track = (Track) node;
            if (track.Station == null) return false;
            var station = track.Station;

            // implicit stop only if the schedule does not contain this station
            // and the train has not been at this station already
            return Schedule.Visits.All(visit => visit.Station != station)
                   && Stops.All(visit => visit.Station != station);
        }

        /// <summary>
        /// Non-stop scheduled visits make StationTrackToVisit true but this false, so the train
        /// passes the track without halting.
        /// </summary>
        bool StationTrackToStopAt(Node node)
        {
            if (ImplicitUnvisited(node)) return true;
            // no scheduled implicit stop, but may be there in schedule
            var stop = ScheduledUnvisited(node);
            if (stop == null) return false;
            // if scheduled stop is non-stop, then don't stop
            if (stop.NonStop) return false;
            // scheduled stop, should stop
            return true;
        }
        
        //determines if the train should pass this track even if not scheduled visit 
        public bool StationTrackToVisit(Node node) {
            return ImplicitUnvisited(node) || ScheduledUnvisited(node) != null;
        }
        
        public float NecessaryLookahead => BrakingDistance(CurrentSpeed, 0);

        /// <summary>
        /// Distance to slow from speed1 to speed2 at MaxAcceleration, (v1^2 - v2^2) / 2a. Example:
        /// 20 to 10 m/s gives (400 - 100) / 2 = 150 m. It is zero when no slowing is needed.
        /// </summary>
        private static float BrakingDistance(float speed1, float speed2)
        {
            if (speed2 >= speed1) return 0;
            var v1Squared = speed1 * speed1;
            var v2Squared = speed2 * speed2;
            var brakingDistance1 = (v1Squared / MaxAcceleration) / 2;
            var brakingDistance2 = (v2Squared / MaxAcceleration) / 2;
            return brakingDistance1 - brakingDistance2;
        }

        public List<Node> NodesAhead(float distance)
        {
            return SegmentsAhead(distance).
                Select(segment => segment.Node).ToList();
        }

        public List<Node.Segment> SegmentsAhead(float distance)
        {
            // A sink has no length to look along, so the result is a zero-length segment instead
            // of a walk from HeadPosition.
            if (OccupiedNodes.FirstOrDefault() is Sink) // sink is occupied, there is only a single node on its end, from which we want to have a zero length segment
            {
                return new List<Node.Segment> {new Node.Segment(OccupiedNodes.First(), 0, 0)};
            }
                        
            return Head.SegmentsAhead(HeadPosition, distance, HeadsTowards);
        }

        public StationVisit LastStation => Stops.LastOrDefault();

        /// <summary>
        /// True once a non-ad-hoc train whose schedule keeps it at the terminus has left its
        /// terminus stop.
        /// </summary>
        public bool WaitingForReuse => !AdHoc && Schedule.KeepAtTerminus && Stops.Any()
                                   && Stops.Last().Terminus && Stops.Last().Departed;

        public bool InSink => OccupiedNodes.First() is Sink && OccupiedNodes.Count == 1;

        // some stop in schedule which has not yet been visited by this train
        public StationVisit NextStation() => Schedule == null ? null : Stops.Aggregate
            (new List<StationVisit>(Schedule.Visits), (remainingList, donePoint) =>
            {
                var pointToRemove = remainingList.FirstOrDefault(scheduledVisit => scheduledVisit.Station == donePoint.Station);
                remainingList.Remove(pointToRemove);
                return remainingList;
            }).FirstOrDefault();

        // for given visit (instance from schedule, not line) returns visit to which this train has arrived
        public StationVisit RealVisitForScheduledVisit(StationVisit scheduledVisit)
        {
            if (!Stops.Any()) return null;
            // Pairs the n-th planned visit to a station with the n-th actual stop there. Example:
            // schedule A, B, A and stops A, B, A: the second planned A maps to the second actual
            // A. scheduledVisit is located by IndexOf, so it should be an element of
            // Schedule.Visits.
            var allStopsScheduled = Schedule.Visits.Where(visit => visit.Station.Equals(scheduledVisit.Station)).ToList();
            var allStopsDone = Stops.Where(visit => visit.Station.Equals(scheduledVisit.Station)).ToList();
            var indexOfScheduledStop = allStopsScheduled.IndexOf(scheduledVisit);
            
            if (allStopsDone.Count <= indexOfScheduledStop) return null;
            return allStopsDone[indexOfScheduledStop];
        }
        
        public StationVisit LastStationBySchedule()
        {
            if (!Stops.Any()) return null;
            var currentVisit = Stops.Last();
            // The latest stop is the counted-th visit to its station, so the counted-th planned
            // visit there is returned. It is null when more stops were made there than planned, as
            // with implicit stops.
            var counted = Stops.Count(visit => visit.Station.Equals(currentVisit.Station));
            return Schedule.Visits.Where(visit => visit.Station.Equals(currentVisit.Station)).Skip(counted-1).FirstOrDefault();
        }
        
        public void AddVisit(StationVisit stationVisit)
        {
            Stops.Add(stationVisit);
            // Increments together with Stops, so the index advances once per stop recorded here.
            CurrentStopIndex++;
        }

        /// <summary>
        /// Runs once per tick: it refreshes each stop reason and then moves CurrentSpeed toward the
        /// target. It does not advance HeadPosition. A requested reversal is done first, so the
        /// checks below already look in the new direction.
        /// </summary>
        public void Move()
        {
            // start reversing if we can
            if (StopReasons.Contains(StopReason.Reversing) && SpeedsAllowingReversing)
            {
                ChangeDirectionInternal();
                StopReasons.Remove(StopReason.Reversing);
            }

            // stop if we are approaching an end of track
            var nodesAhead = NodesAhead(NecessaryLookahead + TrainMetrics.SafetyMargin);
            // An inactive node is treated like a track end.
            var reachesTrackEnd = nodesAhead.Any(node => node is TrackEnd || !node.Active);
            if (reachesTrackEnd && !StopReasons.Contains(StopReason.TrackEnd))
                StopReasons.Add(StopReason.TrackEnd);
            if (!reachesTrackEnd && StopReasons.Contains(StopReason.TrackEnd))
                StopReasons.Remove(StopReason.TrackEnd);
            
            // stop at semaphores
            var semaphoreAhead = SemaphoresAhead(nodesAhead)
                .Any(node => node.AllocationState != Node.State.Allocated);
            if (semaphoreAhead && !StopReasons.Contains(StopReason.Semaphore))
                StopReasons.Add(StopReason.Semaphore);
            if (!semaphoreAhead && StopReasons.Contains(StopReason.Semaphore))
                StopReasons.Remove(StopReason.Semaphore);

            // stop at autoblock end
            var autoBlock = Head as AutoBlock;
            if (autoBlock != null)
            {
                var willStopAtAutoBlock = autoBlock.ShallStop(HeadPosition, NecessaryLookahead + TrainMetrics.SafetyMargin, Direction);
                if (willStopAtAutoBlock && !StopReasons.Contains(StopReason.AutoBlock))
                    StopReasons.Add(StopReason.AutoBlock);
                if (!willStopAtAutoBlock && StopReasons.Contains(StopReason.AutoBlock))
                    StopReasons.Remove(StopReason.AutoBlock);
            }

            // stop at station
            if (ShallStopInStation())
            {
                if (!StopReasons.Contains(StopReason.Station))
                {
                    StopReasons.Add(StopReason.Station);
                }
            }
            else if (StopReasons.Contains(StopReason.Station))
            {
                // The && binds first: the reason is dropped only when the head is on a track with
                // no station, or in shunting mode, so it is kept while the train stands on the
                // station track.
                if (Head is Track && ((Track) Head).Station == null || OperationMode == OperationMode.Shunting)
                    StopReasons.Remove(StopReason.Station);
            }

            // stop at train
            var shouldStop = ShallStopBesideTrain();
            switch (shouldStop)
            {
                case Shunting.StopMode.NONE:
                    StopReasons.Remove(StopReason.Train);
                    break;
                case Shunting.StopMode.BRAKING:
                    StopReasons.Add(StopReason.Train);
                    break;
                // A collision sets speed to zero at once instead of braking over the coming ticks.
                case Shunting.StopMode.COLISION:
                    StopReasons.Add(StopReason.Train);
                    CurrentSpeed = 0;
                    break;
            }

            TargetSpeed = ComputeTargetSpeed();
            var lastSpeed = CurrentSpeed;
            // Speed changes by at most TimeDelta * MaxAcceleration per tick and never overshoots
            // the target. Example: 5 m/s, target 0, delta 0.02 gives 4.98.
            if (CurrentSpeed < TargetSpeed)
                CurrentSpeed = Math.Min(CurrentSpeed + GameController.Current.TimeController.TimeDelta * MaxAcceleration, TargetSpeed);
            if (CurrentSpeed > TargetSpeed)
                CurrentSpeed = Math.Max(CurrentSpeed - GameController.Current.TimeController.TimeDelta * MaxAcceleration, TargetSpeed);

            // Fires only on the tick when a moving train has just come to rest with a semaphore
            // among its stop reasons.
            if (Math.Abs(CurrentSpeed) < 0.01 && lastSpeed > 0 && StopReasons.Contains(StopReason.Semaphore)) {
                EventManager.TriggerEvent("trainStoppedAtSemaphore", this);
            }

        }

        /// <summary>
        /// Takes the minimum of all limits that apply now: the occupied nodes' limits, a cap when
        /// the front vehicle has no control post, the shunting cap, and the schedule maximum.
        /// Limits within the lookahead count only once braking must already start for them.
        /// </summary>
        private float ComputeTargetSpeed()
        {
            // A train without a locomotive cannot move on its own.
            if (!Vehicles.OfType<Locomotive>().Any())
                return 0;
            
            if (StopReasons.Any())
                return 0;
            
            var limits = new HashSet<float>(OccupiedNodes.Select(node => node.MaxSpeed));
            if (!Vehicles.First().HasControlPost)
                limits.Add(8.33f);
            if (OperationMode == OperationMode.Shunting)
                limits.Add(Shunting.MaxSpeed);
            limits.Add(MaxSpeed);
            
            var nodesAhead = SegmentsAhead(NecessaryLookahead + TrainMetrics.SafetyMargin);
            float distance = 0;
            foreach (var segment in nodesAhead)
            {
                var composedMaxSpeed = segment.Node.MaxSpeed;
                var connection = segment.Node as Connection;
                if (connection != null && connection.AllocationState == Node.State.Shunting)
                    composedMaxSpeed = Math.Min(composedMaxSpeed, Shunting.MaxSpeed);

                // A limit ahead counts only if braking to it takes longer than the distance to its
                // segment. Example: at 20 m/s a 10 m/s limit 100 m ahead needs 150 m of braking
                // and applies now; at 200 m it does not yet.
                if (BrakingDistance(CurrentSpeed, composedMaxSpeed) > distance)
                    limits.Add(composedMaxSpeed);

                distance += segment.Length;
            }

            // Never empty, because MaxSpeed is always added above.
            return limits.Min();
        }

        public void OnBeforeSerialize()
        {
            StopReasonsSerialized = new List<StopReason>(StopReasons.ToList());
        }

        public void OnAfterDeserialize()
        {
            StopReasons = new HashSet<StopReason>(StopReasonsSerialized);
        }

        private Shunting.StopMode ShallStopBesideTrain()
        {
            if (!(Head is Track)) return Shunting.StopMode.NONE;
            // Defers to the head track's Shunting object only when that track is allocated for
            // shunting and has one.
            if (Head.AllocationState != Node.State.Shunting || (Head as Track).Shunting == null) return Shunting.StopMode.NONE;
            return (Head as Track).Shunting.ShallStopBesideTrain(this);
        }

        /// <summary>
        /// Within braking distance, looks for a station track that must be stopped at. The stop
        /// point on such a track is its centered position, capped SafetyMargin before the track
        /// end. Example: track 200, train 100, margin 10 gives min(190, 150) = 150. On the head
        /// track the stop is due once HeadPosition plus braking distance reaches that point. On a
        /// track further ahead it is due when the track is reached within braking distance minus
        /// that point.
        /// </summary>
        private bool ShallStopInStation()
        {
            if (OperationMode == OperationMode.Shunting) return false;

            return NodesAhead(NecessaryLookahead + TrainMetrics.SafetyMargin).OfType<Track>()
                .Any(track =>
                {
                    if (track == null || !StationTrackToStopAt(track)) return false;
                    var trackLength = track.BoardTrack.Length;
                    var lookaheadEndPosition = Math.Min(trackLength - TrainMetrics.SafetyMargin, (trackLength + Length) / 2);
                    if (Head == track) return HeadPosition + NecessaryLookahead >= lookaheadEndPosition;
                    return NodesAhead(NecessaryLookahead - lookaheadEndPosition).Contains(track);
                });
        }

        /// <summary>
        /// In regular mode CanChangeDirection already requires low speed, so the deferred Reversing
        /// path is only reached in shunting mode.
        /// </summary>
        public void ChangeDirection()
        {
            if (!CanChangeDirection()) return; 
            if (!SpeedsAllowingReversing)
            {
                StopReasons.Add(StopReason.Reversing);
                return;
            }

            ChangeDirectionInternal();
        }

        // a debugging version - allows to reverse anytime we are not sharing an autoblock with other trains
        public void ForceChangeDirection()
        {
            if (!CanChangeDirectionInAutoBlock()) return; 
            if (!SpeedsAllowingReversing)
            {
                StopReasons.Add(StopReason.Reversing);
                return;
            }

            ChangeDirectionInternal();
        }

        public IEnumerable<Semaphore> SemaphoresAhead()
        {
            return SemaphoresAhead(NodesAhead(NecessaryLookahead + TrainMetrics.SafetyMargin));
        }

        /// <summary>
        /// A semaphore counts only when it acts from the node just before it on the path ahead, and
        /// only when it is not Allocated. The first node has no predecessor and is skipped.
        /// </summary>
        private static IEnumerable<Semaphore> SemaphoresAhead(IReadOnlyList<Node> nodesAhead)
        {
            return nodesAhead.Where((node, i) =>
                {
                    if (i == 0) return false;
                    var semaphore = node as Semaphore;
                    if (semaphore == null) return false;
                    return semaphore.ActingFrom == nodesAhead[i - 1]
                           && semaphore.AllocationState != Node.State.Allocated;
                })
                .OfType<Semaphore>();
        }

        private void ChangeDirectionInternal()
        {
            // Turns HeadPosition into the matching position from the other end. On one node the
            // old tail sits at HeadPosition - Length, so the new head is Head.Length minus that.
            // Example: node 100, train 40, head 70 gives 70.
            if (OccupiedNodes.Count == 1)
            {
                HeadPosition = Length + Head.Length - HeadPosition;
            }
            else
            {
                var lengthOfMiddleTracks =
                    occupiedNodes.Where((node, i) => i != 0 && i != OccupiedNodes.Count - 1).Sum(track => track.Length);
                // With several nodes, the new head position is the part of the old tail node still
                // occupied. Example: length 100, middle nodes 30, head 20 gives 50.
                HeadPosition = Length - lengthOfMiddleTracks - HeadPosition;
            }
            occupiedNodes.Reverse();
            
            if (Head is Connection)
            {
                var connection = occupiedNodes.OfType<Connection>().First();
                if (occupiedNodes.Count == 1)
                {
                    HeadsTowards = connection.OppositePoint(HeadsTowards);
                }
                else
                {
                    // After the reversal, the first Point in the list is the one behind the new
                    // head, so the head now moves towards the connection's other end.
                    var tailsFrom = occupiedNodes.OfType<Point>().First();
                    HeadsTowards = connection.OppositePoint(tailsFrom);
                }
            }
            else if (Head is Sink)
            {
                // A sink serves as its own target point.
                HeadsTowards = (Sink)Head;
            }
            else
            {
                throw new InvalidOperationException("Unsupported head node type.");
            }

            Vehicles.Reverse();

            BoardTrain.Refresh();
            
            EventManager.TriggerEvent("trainDirectionChanged", this);
        }

        [DebugMethod]
        public void ChangeDirectionDebug()
        {
            ChangeDirectionInternal();
        }

        /// <summary>
        /// Shunting trains skip the speed condition, so ChangeDirection can queue a reversal for
        /// them.
        /// </summary>
        public bool CanChangeDirection()
        {
            if (!CanChangeDirectionInAutoBlock()) return false;

            // shunting train can always do this
            if (OperationMode == OperationMode.Shunting) return true;
            
            return SpeedsAllowingReversing;
        }

        private bool CanChangeDirectionInAutoBlock()
        {
            // The train may reverse unless its head is in an autoblock that also holds other
            // trains.
            return !(Head is AutoBlock autoBlock && autoBlock.Trains.Count > 1);
        }

        /// <summary>
        /// Requires a stopped train of at least two vehicles on a single Connection, not an
        /// autoblock, with a locomotive at one end.
        /// </summary>
        public bool CanDetachLocomotive()
        {
            if (CurrentSpeed > 0) return false;
            if (Vehicles.Count < 2) return false;
            if (Head != Tail) return false;
            if (Head is AutoBlock) return false;
            if (Vehicles.First() is Locomotive) return true;
            if (Vehicles.Last() is Locomotive) return true;
            return false;
        }
        
        public bool CanToggleShunting()
        {
            if (CurrentSpeed > 0) return false;
            if (OccupiedNodes.Count != 1) return false;
            return true;
        }
        
        /// <summary>
        /// Switching to shunting during an unfinished stop asks for confirmation first. On
        /// confirmation the stop record is discarded, so the station must be stopped at again.
        /// </summary>
        public void ToggleShunting()
        {
            if (!CanToggleShunting()) return;
            if (OperationMode == OperationMode.Regular)
            {
                if (Stops.Any() && !Stops.Last().Departed)
                {
                    GameController.Current.ModalDialog.ShowModalDialog("Ongoing Stop!", 
                        "Scheduled stop is ongoing. Stop record will be discarded and train will have to stop again at this station!",
                        "OK, shunt anyway", () =>
                        {
                            Stops.Remove(Stops.Last());
                            OperationMode = OperationMode.Shunting;
                        }, "Cancel", () => { }, false);
                    return;
                }
                OperationMode = OperationMode.Shunting;
            }
            else
            {
                OperationMode = OperationMode.Regular;
                // On leaving shunting while held by a semaphore at a station stop, the train is
                // stopped, so ChangeDirection reverses at once. It then gets a small speed of 0.1.
                if (StopReasons.Contains(StopReason.Semaphore) && ShallStopInStation())
                {
                    ChangeDirection();
                    CurrentSpeed = 0.1f;
                }
            }
            BoardTrain.ForceColorChange();
        }

        public override string ToString()
        {
            return "Train#" + Schedule.ReportingNumber + ":" + Uuid;
        }
		
        /// <summary>
        /// Gives the visit's 1-based ordinal among stops at the same station, or -1 if it is not in
        /// Stops. Example: stops A, B, A: the second A has one earlier A stop, so it gives 2.
        /// </summary>
        public int SameStationVisitOrdinalNumber(StationVisit stationVisit)
        {
            if (!Stops.Contains(stationVisit)) return -1;
            // iterate over previous stops until and including given stopPoint and count number of stopPoints 
            // on the same station as current
            return 1 + Stops.TakeWhile(visit => !visit.Equals(stationVisit))
                .Count(visit => visit.Station == stationVisit.Station);
        }
        
        [Serializable]
        public class SavedTrainReference
        {
            private readonly string uuid;
            private readonly bool allVisitsOnTime;

            public SavedTrainReference(Train train)
            {
                uuid = train.Uuid;
                allVisitsOnTime = train.AllVisitsOnTime;
            }

            public Train Load(TrainController trainController)
            {
                var train = trainController.GetTrainByUuid(uuid);
                if (train == null)
                {
                    Debug.LogWarning("Train " + uuid + " not found in train controller.");
                    return null;
                }
                train.AllVisitsOnTime = this.allVisitsOnTime;
                return train;
            }
        }
    }
}
