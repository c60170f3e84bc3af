using System;
using System.Collections.Generic;
using System.Linq;
using Game.Automation;
using Game.Board;
using Game.Railroad;
using Game.Schedule;
using Game.Time;
using Game.Train;
using UnityEngine;

namespace Game
{
    /// <summary>
    /// Owns every train on the board: lets timetable trains in when they are due, moves all trains
    /// each frame, records their station visits, ends their schedules, disposes of them, and
    /// couples and uncouples them on shunting tracks.
    /// </summary>
    public class TrainController : MonoBehaviour
    {
        /// <summary>
        /// Dwell of a stop whose duration is not given.
        /// </summary>
        public static readonly TimeSpan DEFAULT_STOP_DURATION = TimeSpan.FromMinutes(1);

        public BoardTrain BoardTrainPrefab;
        public GameBoard GameBoard;
        public Timetable Timetable;
        public TimeController TimeController;
        public AutomationController AutomationController;

        private readonly List<Train.Train> trains = new List<Train.Train>();
        private readonly List<ScheduledTrain> waitingToEnter = new List<ScheduledTrain>();
        private List<ScheduledTrain> trainHistory = new List<ScheduledTrain>();
        private readonly HashSet<ScheduledTrain> finished = new HashSet<ScheduledTrain>();
        private int adHocCount;

        /// <summary>
        /// Trains on the board, in the order they appeared.
        /// </summary>
        public IEnumerable<Train.Train> Trains => trains;

        /// <summary>
        /// Due trains whose first station did not let them in yet.
        /// </summary>
        public IEnumerable<ScheduledTrain> WaitingToEnter => waitingToEnter;

        private void Update()
        {
            foreach (var train in trains.ToList())
            {
                // A listener may have cleared the board in the middle of the loop.
                if (!trains.Contains(train)) continue;
                // Checked before moving, so that it sees what Train.Move is about to see.
                CheckSemaphoresAhead(train);
                train.BoardTrain.Move();
                CheckStation(train);
                if (train.InSink) train.Disposed = true;
                CheckTerminus(train);
            }

            trains.Where(train => train.Disposed).ToList().ForEach(DisposeTrain);
            CoupleTrains();
            // Trains let in now first move in the next frame.
            Dispatch();
        }

        public Train.Train GetTrainBySchedule(ScheduledTrain schedule)
        {
            return trains.FirstOrDefault(train => Equals(train.Schedule, schedule));
        }

        public Train.Train GetTrainByUuid(string uuid)
        {
            return trains.FirstOrDefault(train => train.Uuid == uuid);
        }

        public void InitTrainHistory(List<ScheduledTrain> history)
        {
            trainHistory = new List<ScheduledTrain>(history);
        }

        /// <summary>
        /// The level's timetable trains that have neither finished their schedule nor been
        /// disposed of.
        /// </summary>
        public int TrainsToDispatchCount()
        {
            return trainHistory.Count(schedule => !finished.Contains(schedule));
        }

        /// <summary>
        /// The board is cleared already, so the trains' nodes are not released.
        /// </summary>
        public void Clear()
        {
            trains.ForEach(train => train.BoardTrain.Clear());
            trains.Clear();
            waitingToEnter.Clear();
            trainHistory.Clear();
            finished.Clear();
            adHocCount = 0;
        }

        public Train.Train SpawnFreeLocomotive(Track track, RailroadDirection direction)
        {
            var train = SpawnAdHocTrain("Loco " + ++adHocCount, ScheduledTrainBuilder.DEFAULT_MAX_SPEED, track,
                direction, new List<Vehicle> {new Locomotive()});
            train.OperationMode = OperationMode.Shunting;
            EventManager.TriggerEvent(EventManager.TrainSpawned, train);
            return train;
        }

        public Train.Train SpawnDebugTrain(Track track)
        {
            var train = SpawnAdHocTrain("Debug " + ++adHocCount, ScheduledTrainBuilder.DEFAULT_MAX_SPEED, track,
                RailroadDirection.East, new List<Vehicle> {new Locomotive(), new PassengerCar(), new PassengerCar()});
            EventManager.TriggerEvent(EventManager.TrainSpawned, train);
            return train;
        }

        public Train.Train SpawnContractPrototype(ScheduledTrain schedule)
        {
            // Saved references to the schedule resolve through the repository.
            GameController.ScheduledTrainRepository.AddTrain(schedule);
            return Spawn(schedule, schedule.PrepareTrack);
        }

        public Train.Train SpawnManuallyAcceptedTrain(ScheduledTrain schedule, int trackNumber)
        {
            var station = schedule.FirstStation;
            if (!station.Tracks.ContainsKey(trackNumber)) return null;
            waitingToEnter.Remove(schedule);
            station.WaitingTrains.Remove(schedule);
            return Spawn(schedule, station.Tracks[trackNumber]);
        }

        /// <summary>
        /// The set goes on as a new train under Schedule.ConvertsTo (InitTrain takes one schedule
        /// per train), standing where it stood and facing the way it came; the player turns it
        /// where the next schedule leaves the other way.
        /// </summary>
        public Train.Train ConvertTrain(Train.Train train)
        {
            var schedule = train.Schedule.ConvertsTo;
            if (schedule.IsPrototype) GameController.ScheduledTrainRepository.AddTrain(schedule);
            var converted = CreateTrain(schedule, (Track) train.Head);
            converted.Vehicles = train.Vehicles;
            converted.HeadPosition = train.HeadPosition;
            converted.HeadsTowards = train.HeadsTowards;
            converted.CurrentSpeed = train.CurrentSpeed;
            converted.OperationMode = train.OperationMode;
            converted.StopReasons = new HashSet<StopReason>(train.StopReasons);
            converted.OccupiedNodes = new List<Node>(train.OccupiedNodes);
            train.OccupiedNodes.ForEach(node => node.ReleaseTrain(train));
            trains.Remove(train);
            train.BoardTrain.Clear();
            converted.BoardTrain.Refresh();
            EventManager.TriggerEvent(EventManager.TrainSpawned, converted);
            return converted;
        }

        public void DisposeTrain(Train.Train train)
        {
            if (!trains.Contains(train)) return;
            // The list itself stays, so the disposed train still tells where it ended.
            train.OccupiedNodes.ForEach(node => node.ReleaseTrain(train));
            train.Disposed = true;
            train.Schedule.Disposed = true;
            // Trains it would have turned into will not run either.
            for (var schedule = train.Schedule; schedule != null; schedule = schedule.ConvertsTo)
                finished.Add(schedule);
            trains.Remove(train);
            EventManager.TriggerEvent(EventManager.TrainDisposed, train);
            train.BoardTrain.Clear();
        }

        /// <summary>
        /// A locomotive at the rear leaves backwards; otherwise the one at the front leaves
        /// forwards. It becomes a train of its own on the same track, which turns to shunting.
        /// </summary>
        public void DetachLocomotive(Train.Train train)
        {
            var pusher = train.Vehicles.Last() is Locomotive;
            if (!pusher && !(train.Vehicles.First() is Locomotive)) return;
            var track = (Track) train.Head;
            var length = train.Length;
            var locomotive = pusher ? train.Vehicles.Last() : train.Vehicles.First();
            train.Vehicles.Remove(locomotive);
            var detached = SpawnAdHocTrain("Loco " + ++adHocCount, train.Schedule.MaxSpeed, track,
                pusher ? train.Direction.Opposite() : train.Direction, new List<Vehicle> {locomotive});
            detached.OperationMode = OperationMode.Shunting;
            detached.CurrentSpeed = 0;
            if (pusher)
            {
                // The rear end of the train, seen from the other end of the track.
                detached.HeadsTowards = track.OppositePoint(train.HeadsTowards);
                detached.HeadPosition = track.Length + length - train.HeadPosition;
            }
            else
            {
                detached.HeadsTowards = train.HeadsTowards;
                detached.HeadPosition = train.HeadPosition;
                train.HeadPosition -= TrainMetrics.PieceLength;
            }

            track.AllocationState = Node.State.Shunting;
            track.UpdateShunting();
            train.BoardTrain.ForceColorChange();
            train.BoardTrain.Refresh();
            detached.BoardTrain.Refresh();
            EventManager.TriggerEvent(EventManager.TrainDetached, detached);
        }

        private Train.Train Spawn(ScheduledTrain schedule, Track track)
        {
            var train = CreateTrain(schedule, track);
            EventManager.TriggerEvent(EventManager.TrainSpawned, train);
            return train;
        }

        private Train.Train CreateTrain(ScheduledTrain schedule, Track track)
        {
            var train = ScriptableObject.CreateInstance<Train.Train>();
            train.InitTrain(schedule, track, Instantiate(BoardTrainPrefab, GameBoard.transform));
            trains.Add(train);
            return train;
        }

        /// <summary>
        /// An ad-hoc train has a schedule with no visits: the one visit it gets only gives
        /// InitTrain its direction.
        /// </summary>
        private Train.Train SpawnAdHocTrain(string reportingNumber, float maxSpeed, Track track,
            RailroadDirection direction, List<Vehicle> vehicles)
        {
            var now = TimeController.CurrentTime;
            var schedule = new ScheduledTrain(null, reportingNumber, maxSpeed,
                new List<StationVisit> {new StationVisit(now, now, null, track, false, direction)}, vehicles, false, null);
            var train = CreateTrain(schedule, track);
            schedule.Visits.Clear();
            train.AdHoc = true;
            return train;
        }

        /// <summary>
        /// Queued trains go first. A schedule with ConvertsFrom is run by the train it is
        /// converted from.
        /// </summary>
        private void Dispatch()
        {
            // Filtered after the copy, so each train's entry is checked just before it spawns.
            foreach (var schedule in waitingToEnter.ToList().Where(schedule => schedule.FirstStation.AutoAccept && CanEnter(schedule.PrepareTrack)))
            {
                waitingToEnter.Remove(schedule);
                schedule.FirstStation.WaitingTrains.Remove(schedule);
                Spawn(schedule, schedule.PrepareTrack);
            }

            ScheduledTrain next;
            while ((next = Timetable.NextToPrepare(TimeController.CurrentTime)) != null)
            {
                if (next.ConvertsFrom != null) continue;
                if (next.FirstStation.AutoAccept && CanEnter(next.PrepareTrack))
                {
                    Spawn(next, next.PrepareTrack);
                    continue;
                }

                waitingToEnter.Add(next);
                next.FirstStation.WaitingTrains.Add(next);
                EventManager.TriggerEvent(EventManager.TrainWaiting, next);
            }
        }

        private static bool CanEnter(Track track)
        {
            return track != null && track.CanEnter(null);
        }

        private void CheckSemaphoresAhead(Train.Train train)
        {
            foreach (var semaphore in train.SemaphoresAhead().Where(semaphore => semaphore.Type == Semaphore.SemaphoreType.Auto).ToList())
            {
                AutomationController.SemaphoreApproachCheck(train, semaphore);
                MarkFired(train, semaphore, TrainAutomation.AutomationType.AutoSemaphoreApproach);
                if (train.Schedule?.Contract == null) continue;
                foreach (var other in trains.Where(other => other != train).ToList())
                {
                    AutomationController.SemaphoreApproachOtherCheck(train, other, semaphore);
                    MarkFired(other, semaphore, TrainAutomation.AutomationType.OtherTrainAutoSemaphoreApproach, train.Schedule.Contract);
                }
            }
        }

        /// <summary>
        /// AutomationController runs an approach automation only while LastFiredFor is not the
        /// owner's train, so each train fires it once; one that watches another train is marked
        /// only when that train's contract approaches.
        /// </summary>
        private static void MarkFired(Train.Train owner, Semaphore semaphore, TrainAutomation.AutomationType type, Contract.Contract approaching = null)
        {
            owner.Schedule?.Contract?.Automation?
                .Where(automation => automation.Type == type && automation.Entries.Any() && semaphore.Equals(automation.Semaphore)
                                     && (approaching == null || approaching.Equals(automation.OtherTrain)))
                .ForEach(automation => automation.LastFiredFor = owner);
        }

        /// <summary>
        /// A pass is recorded, and departed, as soon as the train is on the station track; a stop
        /// once the train stands there. The stop is left when its scheduled departure has come
        /// and the dwell has passed.
        /// </summary>
        private void CheckStation(Train.Train train)
        {
            if (train.AdHoc) return;
            var now = TimeController.CurrentTime;
            var lastStop = train.LastStation;
            if (lastStop != null && !lastStop.Departed)
            {
                var scheduled = train.LastStationBySchedule();
                var departure = scheduled == null
                    ? lastStop.From + DEFAULT_STOP_DURATION
                    : lastStop.From + (scheduled.To > scheduled.From ? scheduled.To - scheduled.From : TimeSpan.Zero);
                if (scheduled != null && scheduled.To > departure) departure = scheduled.To;
                if (now >= departure) Depart(train, lastStop);
                return;
            }

            var track = train.OccupiedNodes.OfType<Track>()
                .FirstOrDefault(stationTrack => stationTrack.Station != null && train.StationTrackToVisit(stationTrack));
            if (track == null) return;
            var station = track.Station;
            var scheduledVisit = train.Schedule.Visits.Where(visit => visit.Station == station)
                .Skip(train.Stops.Count(stop => stop.Station == station)).FirstOrDefault();
            // Only the first visit tells the direction.
            var direction = train.Stops.Any() ? (RailroadDirection?) null : train.Direction;
            if (scheduledVisit != null && scheduledVisit.NonStop)
            {
                Arrive(train, new StationVisit(now, station, track, direction), track);
                Depart(train, train.LastStation);
            }
            else if (train.Head == track && train.CurrentSpeed <= 0 && train.StopReasons.Contains(StopReason.Station))
            {
                Arrive(train, new StationVisit(now, now, station, track, scheduledVisit?.Terminus == true, direction), track);
            }
        }

        private void Arrive(Train.Train train, StationVisit visit, Track track)
        {
            train.AddVisit(visit);
            EventManager.TriggerEvent(EventManager.TrainStopped, train);
            AutomationController.TrainArrived(train, track);
            trains.Where(other => other != train).ToList()
                .ForEach(other => AutomationController.TrainArrivedCheckOther(train, other, track));
        }

        /// <summary>
        /// A train stays at its terminus until CheckTerminus decides, so the station stop is kept
        /// there; elsewhere it is dropped, since Train.Move keeps it while the head is on the
        /// station track.
        /// </summary>
        private void Depart(Train.Train train, StationVisit visit)
        {
            visit.To = TimeController.CurrentTime;
            visit.Departed = true;
            if (!visit.Terminus) train.StopReasons.Remove(StopReason.Station);
            AutomationController.TrainDeparted(train, visit.Track);
            trains.Where(other => other != train).ToList()
                .ForEach(other => AutomationController.TrainDepartedCheckOther(train, other, visit.Track));
            if (train.LastStationBySchedule() != train.Schedule.Visits.Last()) return;
            finished.Add(train.Schedule);
            EventManager.TriggerEvent(EventManager.TrainScheduleFinished, train);
        }

        /// <summary>
        /// A train that has left its terminus turns into its next train, waits there to be reused,
        /// or is disposed of.
        /// </summary>
        private void CheckTerminus(Train.Train train)
        {
            var lastStop = train.LastStation;
            if (train.AdHoc || train.Disposed || lastStop == null || !lastStop.Terminus || !lastStop.Departed) return;
            if (train.Schedule.ConvertsTo != null)
                ConvertTrain(train);
            else if (!train.Schedule.KeepAtTerminus)
                train.Disposed = true;
        }

        private void CoupleTrains()
        {
            trains.SelectMany(train => train.OccupiedNodes).OfType<Track>().Distinct()
                .Where(track => track.AllocationState == Node.State.Shunting && track.Shunting != null).ToList()
                .ForEach(track =>
                {
                    var pair = track.Shunting.TrainsToMerge();
                    if (pair != null) Couple(pair, track);
                });
        }

        /// <summary>
        /// pair[0] lies towards EndPoints[0] of the track and pair[1] towards EndPoints[1]. The
        /// coupled train is led from the far end of the train that ran into the other, so it
        /// pulls the other away; it keeps the scheduled train of the two.
        /// </summary>
        private void Couple(Train.Train[] pair, Track track)
        {
            var moverIndex = pair[0].CurrentSpeed >= pair[1].CurrentSpeed ? 0 : 1;
            var mover = pair[moverIndex];
            var standing = pair[1 - moverIndex];
            mover.CurrentSpeed = 0;
            standing.CurrentSpeed = 0;
            // The standing train's head goes to the outer end.
            if (standing.Head == track && standing.HeadsTowards == track.EndPoints[moverIndex])
                standing.ForceChangeDirection();

            var vehicles = standing.Vehicles.Concat(mover.Vehicles).ToList();
            var head = (Connection) standing.Head;
            var headPosition = standing.HeadPosition;
            var headsTowards = standing.HeadsTowards;
            var kept = standing.AdHoc && !mover.AdHoc ? mover : standing;
            var absorbed = kept == standing ? mover : standing;
            kept.Vehicles = vehicles;
            kept.HeadPosition = headPosition;
            kept.HeadsTowards = headsTowards;
            kept.OccupiedNodes = head.NodesAhead(head.Length - headPosition, kept.Length, head.OppositePoint(headsTowards));
            absorbed.OccupiedNodes.ForEach(node => node.ReleaseTrain(absorbed));
            kept.BoardTrain.ForceColorChange();
            kept.ForceChangeDirection();

            trains.Remove(absorbed);
            if (!absorbed.AdHoc)
            {
                absorbed.Disposed = true;
                absorbed.Schedule.Disposed = true;
                finished.Add(absorbed.Schedule);
                EventManager.TriggerEvent(EventManager.TrainDisposed, absorbed);
            }
            absorbed.BoardTrain.Clear();
            EventManager.TriggerEvent(EventManager.TrainAttached, kept);
        }

        [Serializable]
        public class SavedTrainController
        {
            private readonly List<SavedTrain> trains;
            private readonly List<ScheduledTrain.SavedScheduledTrainReference> waitingToEnter;
            private readonly List<ScheduledTrain.SavedScheduledTrainReference> trainHistory;
            private readonly List<ScheduledTrain.SavedScheduledTrainReference> finished;
            private readonly List<SavedNodeReference> shuntingTracks;
            private readonly int adHocCount;

            public SavedTrainController(TrainController trainController)
            {
                trains = trainController.trains.Select(train => new SavedTrain(train)).ToList();
                waitingToEnter = trainController.waitingToEnter.Select(Reference).ToList();
                trainHistory = trainController.trainHistory.Select(Reference).ToList();
                finished = trainController.trainHistory.Where(trainController.finished.Contains).Select(Reference).ToList();
                shuntingTracks = trainController.trains.SelectMany(train => train.OccupiedNodes).OfType<Track>().Distinct()
                    .Where(track => track.AllocationState == Node.State.Shunting)
                    .Select(track => new SavedNodeReference(track)).ToList();
                adHocCount = trainController.adHocCount;
            }

            private static ScheduledTrain.SavedScheduledTrainReference Reference(ScheduledTrain schedule)
            {
                return new ScheduledTrain.SavedScheduledTrainReference(schedule);
            }

            /// <summary>
            /// Runs after the board, the interlocking and the scheduled train repository are back.
            /// </summary>
            public void Load(TrainController trainController)
            {
                // Set before the trains come back, so that receiving them keeps the state.
                shuntingTracks.Select(reference => (Track) reference.GetNode()).ForEach(track =>
                {
                    track.AllocationState = Node.State.Shunting;
                    track.UpdateShunting();
                });
                trains.ForEach(savedTrain => trainController.trains.Add(savedTrain.Load(trainController)));
                waitingToEnter.Select(reference => reference.Load()).ForEach(schedule =>
                {
                    trainController.waitingToEnter.Add(schedule);
                    schedule.FirstStation.WaitingTrains.Add(schedule);
                });
                trainController.trainHistory = trainHistory.Select(reference => reference.Load()).ToList();
                finished.ForEach(reference => trainController.finished.Add(reference.Load()));
                trainController.adHocCount = adHocCount;
            }
        }

        [Serializable]
        private class SavedTrain
        {
            private readonly string uuid;
            private readonly bool adHoc;
            private readonly ScheduledTrain.SavedScheduledTrainReference schedule;
            // An ad-hoc schedule is not in the repository; it is made again from these.
            private readonly string reportingNumber;
            private readonly float maxSpeed;
            private readonly List<Vehicle.SavedVehicle> vehicles;
            private readonly float headPosition;
            private readonly SavedNodeReference headsTowards;
            private readonly List<SavedNodeReference> occupiedNodes;
            private readonly List<StationVisit.SavedStationVisit> stops;
            private readonly float currentSpeed;
            private readonly List<StopReason> stopReasons;
            private readonly OperationMode operationMode;
            private readonly bool allVisitsOnTime;
            private readonly int currentStopIndex;

            public SavedTrain(Train.Train train)
            {
                uuid = train.Uuid;
                adHoc = train.AdHoc;
                if (!adHoc) schedule = new ScheduledTrain.SavedScheduledTrainReference(train.Schedule);
                reportingNumber = train.Schedule.ReportingNumber;
                maxSpeed = train.Schedule.MaxSpeed;
                vehicles = train.Vehicles.Select(vehicle => new Vehicle.SavedVehicle(vehicle)).ToList();
                headPosition = train.HeadPosition;
                headsTowards = new SavedNodeReference(train.HeadsTowards);
                occupiedNodes = train.OccupiedNodes.Select(node => new SavedNodeReference(node)).ToList();
                stops = train.Stops.Select(stop => new StationVisit.SavedStationVisit(stop)).ToList();
                currentSpeed = train.CurrentSpeed;
                stopReasons = train.StopReasons.ToList();
                operationMode = train.OperationMode;
                allVisitsOnTime = train.AllVisitsOnTime;
                currentStopIndex = train.CurrentStopIndex;
            }

            public Train.Train Load(TrainController trainController)
            {
                var vehicleList = vehicles.Select(vehicle => vehicle.Load()).ToList();
                var train = ScriptableObject.CreateInstance<Train.Train>();
                train.Uuid = uuid;
                train.AdHoc = adHoc;
                train.Schedule = adHoc
                    ? new ScheduledTrain(null, reportingNumber, maxSpeed, new List<StationVisit>(), vehicleList, false, null)
                    : schedule.Load();
                train.Vehicles = vehicleList;
                train.HeadPosition = headPosition;
                train.HeadsTowards = (Point) headsTowards.GetNode();
                train.Stops = stops.Select(stop => stop.Load()).ToList();
                train.CurrentSpeed = currentSpeed;
                train.StopReasons = new HashSet<StopReason>(stopReasons);
                train.OperationMode = operationMode;
                train.AllVisitsOnTime = allVisitsOnTime;
                train.CurrentStopIndex = currentStopIndex;
                train.BoardTrain = Instantiate(trainController.BoardTrainPrefab, trainController.GameBoard.transform);
                train.BoardTrain.Train = train;
                train.OccupiedNodes = occupiedNodes.Select(node => node.GetNode()).ToList();
                train.BoardTrain.Refresh();
                return train;
            }
        }
    }
}
