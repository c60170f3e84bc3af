/*
 * Runs the life cycle of train contracts, driven by game events. Random offers are generated, and
 * a prototype train runs a trial. When the trial finishes, the contract is accepted directly or
 * after a dialog, and repeating instances are then added to the timetable one at a time as each
 * instance reaches its terminus. Status moves from NEW through TRIAL to ACCEPTED, becomes ACTIVE
 * when a train spawns and FULFILLED once enough trains have run, with EXPIRED and REJECTED as
 * exits. Three station distance matrices, rebuilt on level start and on load, supply routing. The
 * nested saved form restores state in three calls: Load first, then LoadPrototypes and
 * LoadActiveSchedules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Hud;
using Game.Level;
using Game.Railroad;
using Game.Schedule;
using Game.Score;
using Game.Time;
using Game.Topology;
using Game.Train;
using UnityEngine;
using UnityEngine.Events;

namespace Game.Contract {
    public class ContractController : MonoBehaviour {
        /// <summary>
        /// Routes contracts whose train type is bidirectional; the other types are routed through
        /// the no-shunting matrix.
        /// </summary>
        private readonly DistanceMatrix<Station, AutoBlock> bidirectionalDistances = new DistanceMatrix<Station, AutoBlock>();

        /// <summary>
        /// Answers DetermineNoShuntingRouting and routes every non-bidirectional train type.
        /// </summary>
        private readonly DistanceMatrix<Station, AutoBlock> noShuntingDistances = new DistanceMatrix<Station, AutoBlock>();

        /// <summary>
        /// Built from the same station topology as the other two matrices, at level start and on
        /// load.
        /// </summary>
        private readonly DistanceMatrix<Station, AutoBlock> noReverseDistances = new DistanceMatrix<Station, AutoBlock>();

        /// <summary>
        /// Draws the once-per-second chance of a new offer in Update.
        /// </summary>
        private readonly System.Random random = new System.Random();

        public TimeController TimeController;

        public List<Contract> Contracts = new List<Contract>();

        public TrainController TrainController;

        public LevelController LevelController;

        public CryptoCurrencyWallet CryptoCurrencyWallet;

        public GameBoard GameBoard;

        public Timetable Timetable;

        public ModalDialog ModalDialog;

        public DetailPanel DetailPanel;

        private ContractGenerator contractGenerator;

        /// <summary>
        /// Gate state read by Update: 2 blocks contracts until Enable resets it to 0, 0 means
        /// enabled but not yet checked, 1 waits for a second active station, and -1 is the running
        /// state. For example, 0 with three active stations jumps straight to -1 on the next frame.
        /// </summary>
        private int disabledReason;

        /// <summary>
        /// Guards the seed batch of two offers so it runs once; Load also sets it, so a restored
        /// game gets no seed batch.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Compared only by its Seconds component, so the offer roll runs once each time the
        /// clock's second changes.
        /// </summary>
        private TimeSpan previousExecution;

        /// <summary>
        /// When true, NewContract starts a trial at once and OfferFinalContract accepts the result
        /// without asking the player.
        /// </summary>
        public bool AutoAccept { get; set; }

        private void Awake() {
            contractGenerator = new ContractGenerator(this);
            // The handlers depend on these event names and on args[0] holding the train or the
            // level definition.
            EventManager.StartListening("trainSpawned", TrainSpawned, false);
            EventManager.StartListening("trainAtTerminus", TrainScheduleFinished, false);
            EventManager.StartListening("trainDisposed", TrainDisposed, false);
            EventManager.StartListening("LevelStarted", LevelStarted, false);
            AutoAccept = true;
        }

        private void LevelStarted(object[] args) {
            var definition = (LevelDefinition)args[0];

            // With no stations the matrices are left as they were, so routing queries still see
            // the previous topology.
            if (GameController.StationRepository.GetStations().Any()) {
                noReverseDistances.ConstructWithoutReversing(GameBoard.StationsTopology);
                noShuntingDistances.ConstructWithoutShunting(GameBoard.StationsTopology);
                bidirectionalDistances.ConstructBidirectional(GameBoard.StationsTopology);
            }

            // A level without contracts parks the gate at 2, which Update treats as a hard stop
            // until Enable is called.
            disabledReason = definition.ContractsEnabled ? 0 : 2;
        }

        void Update() {
            List<Station> stations = GameController.StationRepository.GetStations().ToList();

            if (disabledReason == 0) {
                // The counts run once per frame, so a level that drops to one active station falls
                // back to state 1 only if the gate was at 0.
                if (stations.Count(station => station.Active) < 2) {
                    Debug.Log("Contracts disabled, at least 2 stations shall be active.");
                    disabledReason = 1;
                    return;
                }
            }

            // Each transition returns early, so expiry and generation start only on the frame
            // after the gate opens.
            if (disabledReason == 0 || disabledReason == 1) {
                if (stations.Count(station => station.Active) >= 2) {
                    Debug.Log("Contracts enabled, at least 2 stations active.");
                    disabledReason = -1;
                    return;
                }
            }

            if (disabledReason > 0) {
                return;
            }

            // Only pure offers expire, meaning NEW contracts without a trial prototype; a contract
            // in trial is kept even past OfferedUntil.
            Contracts.Where(contract => contract.Prototype == null && contract.Status == ContractStatus.NEW && contract.OfferedUntil < TimeController.CurrentTime)
                .ForEach(contract => { contract.Status = ContractStatus.EXPIRED; });
            Contracts.RemoveAll(contract => contract.Status == ContractStatus.EXPIRED);

            // A station with tracks but no weights stops generation. The log lists every
            // weightless station, including ones without tracks.
            if (stations.Any(station => station.Tracks.Any() && !station.Weights.Any())) {
                string[] noWeightStations = stations.Where(station => !station.Weights.Any()).Select(station => station.Name).ToArray();
                Debug.Log("Contracts disabled, stations not initialized: " + string.Join(" ", noWeightStations));
                disabledReason = 2;
                return;
            }

            // Seeds two offers on the first running frame, but only when the list is empty, so
            // contracts added earlier suppress the seed.
            if (!initialized && Contracts.Any() == false && stations.Any()) {
                for (var i = 0; i < 2; i++) {
                    NewContract();
                }

                initialized = true;
            }

            if (TimeController.CurrentTime.Seconds != previousExecution.Seconds) {
                previousExecution = TimeController.CurrentTime;
                // At one roll per game second, 0.00625 yields on average one new offer per 160
                // game seconds.
                if (random.NextDouble() < 0.00625) {
                    NewContract();
                }
            }
        }

        public void Enable() {
            Debug.Log("Enabling contracts");
            disabledReason = 0;
        }

        /// <summary>
        /// Creates a random offer and, with AutoAccept on, immediately starts its trial on a chosen
        /// origin track. If the generator returns null, nothing happens.
        /// </summary>
        public void NewContract() {
            Contract contract = contractGenerator.RandomContract();

            if (contract == null) {
                return;
            }

            AddContract(contract);

            if (AutoAccept == false) {
                return;
            }

            List<int> availableTracks;
            // Reuse contracts may start only on tracks where a train is waiting for reuse, and
            // only one track per contract is offered. Other contracts need an active, free track.
            if (contract.ReuseMode == ReuseMode.REUSE_EXIT) {
                availableTracks = TracksForConversion(contract.Origin.Station).Select(track => track.StationNumber).ToList();
            } else {
                availableTracks = contract.Origin.Station.Tracks
                    .Where(keyValue => keyValue.Value.Active && keyValue.Value.AllocationState == Node.State.Free)
                    .Select(keyValue => keyValue.Key).ToList();
            }

            // Sorting makes the lowest track number the fallback and keeps the parity search below
            // deterministic.
            availableTracks.Sort();
            if (availableTracks.Any() == false) {
                return;
            }

            int remainder = contract.RoutingResult.InitialDirection == RailroadDirection.East ? 0 : 1;
            int? firstMatchingTrack = availableTracks.Select(i => (int?)i).FirstOrDefault(track => track % 2 == remainder);
            if (firstMatchingTrack == null) {
                RunTrial(contract, availableTracks.First());
            } else {
                // Prefers the lowest free track whose parity matches the initial direction (even
                // for East, odd otherwise); with no match it falls back to the lowest track.
                // Example: tracks 1, 2, 3 with East picks 2; tracks 1, 3 with East picks 1.
                RunTrial(contract, firstMatchingTrack.Value);
            }
        }

        /// <summary>
        /// Duplicates are identified by train type plus contract number; a match is silently
        /// dropped. Missing routing is computed here, so every listed contract has a RoutingResult.
        /// </summary>
        public void AddContract(Contract contract) {
            if (Contracts.Any(c => c.TrainType == contract.TrainType && c.ContractNumber == contract.ContractNumber)) {
                return;
            }

            if (contract.RoutingResult == null) {
                contract.RoutingResult = TrainTypeConfig.Bidirectional(contract.TrainType) ? DetermineBidirectionalRouting(contract) : DetermineNoShuntingRouting(contract);
            }

            Contracts.Add(contract);
        }

        /// <summary>
        /// Builds and launches the trial prototype. The train number ends in 0, matching ordinal 0
        /// in ScheduleInstance: prefix plus contract 12 gives 120.
        /// </summary>
        public void RunTrial(Contract contract, int originTrack) {
            string trainNumber = TrainTypeConfig.Prefix(contract.TrainType) + contract.ContractNumber + "0";
            Track track = contract.Origin.Station.Tracks[originTrack];
            // On a sink track the direction follows which end holds the Sink: a Sink at
            // EndPoints[0] means East, otherwise West. On other tracks the route's initial
            // direction is used.
            RailroadDirection direction = track.IsSinkTrack
                ? track.EndPoints[0] is Sink ? RailroadDirection.East : RailroadDirection.West
                : contract.RoutingResult.InitialDirection;

            ScheduledTrainBuilder builder = new ScheduledTrainBuilder(trainNumber, TimeController.CurrentTime, direction)
                .PrototypeForContract(contract).HavingMaxSpeed(contract.MaxSpeed);
            // The origin visit is pinned to the chosen track. The mandatory stop and the
            // destination are added without a track.
            builder.WithContractedStationVisit(contract.Origin, originTrack);
            if (contract.MandatoryStop != null) {
                builder.WithContractedStationVisit(contract.MandatoryStop);
            }

            builder.WithContractedStationVisit(contract.Destination);

            builder.HavingLocomotive();
            builder.HavingCargoCars(TrainTypeConfig.CargoCars(contract.TrainType));
            builder.HavingPassengerCars(TrainTypeConfig.PassengerCars(contract.TrainType));
            // Bidirectional types get a second locomotive after the cars, in addition to the one
            // added before them.
            if (TrainTypeConfig.Bidirectional(contract.TrainType)) {
                builder.HavingLocomotive();
            }

            ScheduledTrain schedule = builder.Build();

            Train.Train prototype;
            // Reuse mode expects the origin track to hold exactly one train waiting for reuse.
            // That train takes the new schedule as its conversion instead of a fresh spawn.
            if (contract.ReuseMode == ReuseMode.REUSE_EXIT) {
                Train.Train convertedTrain = TrainForConversion(track);
                convertedTrain.Schedule.SetConversion(schedule);
                prototype = TrainController.ConvertTrain(convertedTrain);
            } else {
                prototype = TrainController.SpawnContractPrototype(schedule);
            }

            // The prototype link and TRIAL status are what TrainDisposed and TrainScheduleFinished
            // check later.
            contract.Prototype = prototype;
            contract.ActiveSchedule = prototype.Schedule;
            contract.Status = ContractStatus.TRIAL;
        }

        /// <summary>
        /// Only a prototype disposed during its trial is judged. Failing means leaving out a
        /// contracted station, and the player must then dismiss a dialog that declines the
        /// contract.
        /// </summary>
        private void TrainDisposed(object[] args) {
            var train = (Train.Train)args[0];

            // is associated with a contract?
            if (train.Schedule?.Contract == null) {
                return;
            }

            if (train.Schedule.Contract.Status != ContractStatus.TRIAL) {
                return;
            }

            if (train.Schedule.IsPrototype == false) {
                return;
            }

            Contract contract = train.Schedule.Contract;

            var visitedStations = train.Stops.Select(visit => visit.Station).ToList();
            var pendingVisits = new List<ContractedStationVisit>() { contract.Origin, contract.MandatoryStop, contract.Destination }.Where(visit => visit != null);
            // Each contracted station removes one matching entry from the visited list, so
            // repeated stations must be visited repeatedly. For example, contract A, B, A with
            // visits A, B reports A as omitted.
            List<Station> omittedStations = pendingVisits.Select(visit => visit.Station).Where(station => visitedStations.Remove(station) == false).ToList();

            if (omittedStations.Any()) {
                var message = $"You failed in the trial for the contract #{contract.ContractNumber}.\n\n" +
                              $"Omitted stations: {string.Join(", ", omittedStations.Select(station => station.Name))}";
                ModalDialog.ShowModalDialog("Contract Revoked", message, "Continue", () => { DeclineContract(contract); });
                DetailPanel.ShowContract(contract);
            }
        }

        /// <summary>
        /// Reaching the terminus ends a trial if the train is the prototype. Otherwise it queues
        /// the next instance and counts the dispatch.
        /// </summary>
        private void TrainScheduleFinished(object[] args) {
            var train = (Train.Train)args[0];

            // is associated with a contract?
            if (train.Schedule?.Contract == null) {
                return;
            }

            Contract contract = train.Schedule.Contract;

            if (train.Schedule.IsPrototype) {
                OfferFinalContract(contract);
            } else {
                // The next instance copies this finished schedule's times, shifted by one
                // millisecond less than the period.
                ScheduleNextInstance(train.Schedule, contract.Period.Subtract(TimeSpan.FromMilliseconds(1)));
                contract.DispatchedCount++;
                // FULFILLED is set once the count reaches MandatoryCount, but instances keep being
                // scheduled after that.
                if (contract.DispatchedCount >= contract.MandatoryCount) {
                    contract.Status = ContractStatus.FULFILLED;
                }
            }
        }

        /// <summary>
        /// Scales the offered payment by how close the trial came to the minimum time. Minimum
        /// minutes are distance over max speed times 60, plus the summed stop dwell times,
        /// multiplied by the type's duration factor.
        /// </summary>
        private void OfferFinalContract(Contract contract) {
            TimeSpan duration = TimeController.CurrentTime - contract.Prototype.Stops[0].From;

            double minTotalMinutes = contract.Prototype.Stops.Sum(stop => (stop.To - stop.From).TotalMinutes);
            double minMinutes = 60 * contract.RoutingResult.Distance / contract.MaxSpeed + minTotalMinutes;

            int fullFlatRatePayment = contract.PaymentPerTrain;
            minMinutes *= TrainTypeConfig.DurationFactor(contract.TrainType);

            // Example: distance 30 at speed 120 gives 15 min, plus 5 min of dwell is 20, and a
            // factor of 1.5 makes 30. A 40 min trial on a 100000 offer yields 75000. A faster
            // trial is capped at the full payment.
            var fairRatePayment = ContractGenerator.Round(fullFlatRatePayment * minMinutes / duration.TotalMinutes, 1000);
            fairRatePayment = Math.Min(fairRatePayment, fullFlatRatePayment);
            contract.PaymentPerTrain = fairRatePayment;

            // The trial run counts as the first dispatched train and is paid like a regular
            // finished train.
            contract.DispatchedCount++;

            CryptoCurrencyWallet.PayForFinishedTrain(contract.Prototype);

            // With no current level the comparison is false, so only AutoAccept decides.
            bool autoAccept = LevelController.CurrentLevel?.ConfirmEachContract == false || AutoAccept;
            if (autoAccept) {
                AcceptContract(contract);
            } else {
                // Argument {2} appears only in the adjusted text; when both payments are equal it
                // is passed but not shown.
                var payment = fullFlatRatePayment == fairRatePayment ? 
                    "According to your result, the offered payment for each train following the schedule without delays is\n\n" : 
                    "Offered payment was up to {2:n0} per train. According to your result, the adjusted payment for each train following the schedule without delays is\n\n";
                var message = string.Format("You successfully completed the trial for the contract #{0} in {1:n0} min.\n\n" + 
                              payment +
                              "<pos=20px><size=130%>{3:n0}</size> per train\n\n" +
                              "Penalizations:\n" +
                              "<pos=20px>delay: <size=130%>{4:n0}</size> per minute\n" +
                              "<pos=20px>wrong platform: <size=130%>{5:n0}</size>\n" +
                              "<pos=20px>missed station: <size=130%>{6:n0}</size>\n\n" +
                              "Do you accept this contract?",
                    contract.ContractNumber, duration.TotalMinutes, fullFlatRatePayment, contract.PaymentPerTrain,
                    contract.DelayPenalization, contract.WrongPlatformPenalization, contract.MissedStopPenalization);
                ModalDialog.ShowModalDialog("Contract Conditions", message, "Accept", 
                    () => { AcceptContract(contract); },
                    "Decline", () => { DeclineContract(contract); });
                DetailPanel.ShowContract(contract);
            }
        }

        /// <summary>
        /// ScheduleFromPrototype must run while Prototype is still set, because it reads the
        /// prototype's recorded stops. The origin and destination taken afterwards are the
        /// replaced, actual visits.
        /// </summary>
        private void AcceptContract(Contract contract) {
            ScheduleFromPrototype(contract.Prototype);
            contract.Status = ContractStatus.ACCEPTED;
            contract.OriginFromPrototype = contract.Prototype.Schedule.Visits.First();
            contract.DestinationFromPrototype = contract.Prototype.Schedule.Visits.Last();
            contract.Prototype = null;
        }

        private void DeclineContract(Contract contract) {
            // Clears KeepAtTerminus on the prototype's schedule before the link is dropped. The
            // contract stays in the list with REJECTED status.
            contract.Prototype.Schedule.KeepAtTerminus = false;
            contract.Prototype = null;
            contract.Status = ContractStatus.REJECTED;
            DetailPanel.Hide();
        }

        /// <summary>
        /// Creates an already accepted contract from an existing schedule, without a trial. Only a
        /// three-visit schedule yields a mandatory stop, the middle visit, and the visit dwell
        /// times become contracted dwell times.
        /// </summary>
        public Contract CreateAcceptedContractFromSchedule(ScheduledTrain schedule, TrainType trainType, ReuseMode reuseMode, int contractNumber, bool stopsAtEveryStation, TimeSpan period,
            int mandatoryCount, int paymentPerTrain, int delayPenalization, int wrongPlatformPenalization) {
            ContractedStationVisit originVisit = ContractedVisitFromStationVisit(schedule.Visits.First());
            ContractedStationVisit destinationVisit = ContractedVisitFromStationVisit(schedule.Visits.Last());
            ContractedStationVisit mandatoryVisit = null;
            if (schedule.Visits.Count == 3) {
                mandatoryVisit = ContractedVisitFromStationVisit(schedule.Visits[1]);
            }

            var contract = new Contract(trainType, reuseMode, contractNumber, originVisit, destinationVisit, mandatoryVisit, stopsAtEveryStation,
                period, mandatoryCount, TimeController.CurrentTime) {
                Status = ContractStatus.ACCEPTED, PaymentPerTrain = paymentPerTrain, DelayPenalization = delayPenalization, WrongPlatformPenalization = wrongPlatformPenalization,
                OriginFromPrototype = schedule.Visits.First(), DestinationFromPrototype = schedule.Visits.Last()
            };
            schedule.Contract = contract;
            // Ordinal -1 makes ScheduleNextInstance produce ordinal 0 for the first instance,
            // scheduled with no offset.
            schedule.OrdinalInContract = -1;
            ScheduleNextInstance(schedule, TimeSpan.Zero);

            AddContract(contract);
            return contract;
        }

        /// <summary>
        /// Turns the trial's recorded stops into the template for all later instances, then queues
        /// the first one. A contract no longer in the list is ignored.
        /// </summary>
        private void ScheduleFromPrototype(Train.Train prototype) {
            // is associated with a contract?
            ScheduledTrain prototypeSchedule = prototype.Schedule;
            Contract contract = prototypeSchedule.Contract;
            if (Contracts.Contains(contract) == false) {
                return;
            }

            prototypeSchedule.Visits.Clear();
            prototypeSchedule.Visits.AddRange(prototype.Stops);

            TimeSpan age = TimeController.CurrentTime - prototype.Stops[0].From;
            // The offset is the larger of the period and the trial's age, so the first instance
            // cannot start before now. For example, a 60 min period with a 45 min trial gives 60,
            // and an 80 min trial gives 80.
            TimeSpan offset = age < contract.Period ? contract.Period : age;
            ScheduleNextInstance(prototypeSchedule, offset);
        }

        private void ScheduleNextInstance(ScheduledTrain schedule, TimeSpan offset) {
            // OrdinalInContract must be set; a null value throws here.
            int nextOrdinal = (schedule.OrdinalInContract + 1).Value;

            if (schedule.ConvertsFrom == null) {
                ScheduleInstance(schedule, offset, nextOrdinal);
            } else {
                // A converting schedule pairs with the first undisposed schedule of the source
                // contract that has no conversion yet. With none available, no instance is queued.
                ScheduledTrain trainPartner = Timetable.ByContract(schedule.ConvertsFrom.Contract)
                    .Where(scheduledTrain => scheduledTrain.Disposed == false)
                    .FirstOrDefault(scheduledTrain => scheduledTrain.ConvertsTo == null);
                if (trainPartner == null) {
                    return;
                }

                ScheduleInstance(schedule, offset, nextOrdinal, trainPartner);
            }
        }

        /// <summary>
        /// Creates one timetable instance by shifting every visit by offset and rounding up to
        /// whole minutes. Non-stop visits carry only a From time. Vehicles are deep copied so
        /// instances do not share car objects.
        /// </summary>
        private void ScheduleInstance(ScheduledTrain schedule, TimeSpan offset, int ordinal, ScheduledTrain convertsFrom = null) {
            Contract contract = schedule.Contract;
            // The last digit is the ordinal modulo 10: contract 12 with ordinal 13 gives prefix
            // plus 123.
            string trainNumber = TrainTypeConfig.Prefix(contract.TrainType) + ((contract.ContractNumber * 10) + (ordinal % 10));
            var visits = schedule.Visits.Select(visit => visit.NonStop
                ? new StationVisit(TimeController.CeilToNextMinute(visit.From, offset), visit.Station, visit.Track, visit.Direction)
                : new StationVisit(TimeController.CeilToNextMinute(visit.From, offset), TimeController.CeilToNextMinute(visit.To, offset), visit.Station, visit.Track, visit.Terminus, visit.Direction)).ToList();
            ScheduledTrain instance = new ScheduledTrain(null, trainNumber, schedule.MaxSpeed, visits, Vehicle.DeepCopy(schedule.Vehicles), false, contract) {
                Destination = schedule.Destination,
                Origin = schedule.Origin,
                OrdinalInContract = ordinal,
                KeepAtTerminus = schedule.KeepAtTerminus
            };
            convertsFrom?.SetConversion(instance);
            TimeSpan scheduleRelativeTime = TimeController.CurrentTime;
            StationVisit firstVisit = instance.Visits.First();
            // A first departure already in the past is moved to the current time. For a non-stop
            // visit, To is moved as well.
            if (firstVisit.From <= scheduleRelativeTime) {
                firstVisit.From = scheduleRelativeTime;
                if (firstVisit.NonStop) {
                    firstVisit.To = scheduleRelativeTime;
                }
            }

            Timetable.AddTrain(instance);
            // ActiveSchedule follows the newest instance, replacing the prototype schedule set in
            // RunTrial.
            contract.ActiveSchedule = instance;
        }

        private static ContractedStationVisit ContractedVisitFromStationVisit(StationVisit originVisit) {
            return new ContractedStationVisit(originVisit.Station, originVisit.To - originVisit.From, originVisit.Terminus);
        }

        private void TrainSpawned(object[] args) {
            Contract contract = ((Train.Train)args[0]).Schedule?.Contract;
            // Only the first spawn after acceptance changes status; later spawns find ACTIVE and
            // leave it.
            if (contract is { Status: ContractStatus.ACCEPTED }) {
                contract.Status = ContractStatus.ACTIVE;
            }
        }

        /// <summary>
        /// Asks for confirmation before rejecting; Cancel does nothing, and contracts that are not
        /// rejectable are ignored.
        /// </summary>
        public void Reject(Contract contract) {
            if (contract.IsRejectable == false) {
                return;
            }

            var message = $"Do you want to reject this contract for {contract.RejectPenalization} penalty?";
            GameController.Current.ModalDialog.ShowModalDialog("Reject Contract Penalty", message, "Reject", () => { RejectNoModal(contract); }, "Cancel", () => { }, true);
        }

        private void RejectNoModal(Contract contract) {
            Contracts.Remove(contract);
            // The status is checked before it is overwritten, so the event fires only for
            // contracts that were running.
            if (contract.Status == ContractStatus.ACTIVE) {
                EventManager.TriggerEvent("ActiveContractRejected", new object[] { contract });
            }

            contract.Status = ContractStatus.REJECTED;

            Timetable.RemoveTrainsByContract(contract);
            if (contract.Prototype == null) {
                return;
            }
            
            // A prototype still at its origin is disposed. Elsewhere it is only detached, and its
            // null Contract makes the disposal and terminus handlers skip it.
            if (contract.PrototypeInOrigin) {
                TrainController.DisposeTrain(contract.Prototype);
            }
            
            contract.Prototype.Schedule.Contract = null;
            contract.Prototype = null;
        }

        public DistanceMatrix<Station, AutoBlock>.RoutingResult DetermineNoShuntingRouting(Station origin, Station destination) {
            return noShuntingDistances.FindRoute(origin, destination);
        }

        public DistanceMatrix<Station, AutoBlock>.RoutingResult DetermineNoShuntingRouting(Contract randomContract) {
            // A null mandatory stop is passed through, so FindRoute also handles the direct route.
            return noShuntingDistances.FindRoute(randomContract.Origin.Station, randomContract.MandatoryStop?.Station, randomContract.Destination.Station);
        }

        public DistanceMatrix<Station, AutoBlock>.RoutingResult DetermineBidirectionalRouting(Contract randomContract) {
            return bidirectionalDistances.FindRoute(randomContract.Origin.Station, randomContract.MandatoryStop?.Station, randomContract.Destination.Station);
        }

        public void Clear() {
            Contracts.Clear();
        }

        public static Train.Train TrainForConversion(Track stationTrack) {
            // Returns null if no train on the track waits for reuse, and throws if more than one
            // does.
            return stationTrack.Trains.SingleOrDefault(t => t.WaitingForReuse);
        }

        /// <summary>
        /// Lists origin tracks holding a train that waits for reuse, one train per contract run.
        /// Trains sort by reporting number, and a train is skipped when its contract equals that of
        /// the previous kept train. Heads that are not tracks are dropped.
        /// </summary>
        public List<Track> TracksForConversion(Station station) {
            List<Train.Train> trains = station.Tracks.Values.Select(TrainForConversion)
                .Where(t => t != null)
                .OrderBy(t => t.Schedule.ReportingNumber, StringComparer.Ordinal).ToList();
            var result = new HashSet<Train.Train>();

            Contract lastContract = null;
            
            foreach (Train.Train train in trains) {
                if (lastContract == null || lastContract != train.Schedule.Contract) {
                    result.Add(train);
                    lastContract = train.Schedule.Contract;
                }
            }

            return result.Select(train => train.Head).OfType<Track>().ToList();
        }

        /// <summary>
        /// Serializable snapshot of the contract list and AutoAccept. The cache of loaded contracts
        /// is not serialized, so Load must run before LoadPrototypes.
        /// </summary>
        [Serializable]
        public class SavedContractController {
            private readonly List<Contract.SavedContract> contracts;

            private readonly bool autoAccept;

            [NonSerialized]
            private Dictionary<Contract, Contract.SavedContract> savedContracts;

            public SavedContractController(ContractController contractController) {
                contracts = contractController.Contracts.Select(contract => new Contract.SavedContract(contract)).ToList();
                autoAccept = contractController.AutoAccept;
            }

            /// <summary>
            /// Rebuilds the matrices, sets initialized to suppress the seed offers, and re-adds
            /// every contract through AddContract. That skips duplicates and recomputes routing
            /// that was not restored.
            /// </summary>
            public void Load(ContractController contractController) {
                contractController.Contracts.Clear();
                contractController.noReverseDistances.ConstructWithoutReversing(contractController.GameBoard.StationsTopology);
                contractController.noShuntingDistances.ConstructWithoutShunting(contractController.GameBoard.StationsTopology);
                contractController.bidirectionalDistances.ConstructBidirectional(contractController.GameBoard.StationsTopology);
                contractController.initialized = true;
                
                contractController.Contracts = new List<Contract>();
                // Maps each loaded contract to its saved form for LoadPrototypes. Contracts
                // skipped as duplicates are still in this map.
                savedContracts = new Dictionary<Contract, Contract.SavedContract>();
                contracts.Select(savedContract => {
                    Contract contract = savedContract.Load();
                    savedContracts.Add(contract, savedContract);
                    return contract;
                }).ForEach(contractController.AddContract);
                contractController.contractGenerator = new ContractGenerator(contractController);
                contractController.AutoAccept = autoAccept;
            }

            public void LoadPrototypes(ContractController contractController, TrainController trainController) {
                // Automation is loaded only after every contract and train exists, so that
                // references between contracts and to trains (LastFiredFor) can resolve.
                savedContracts.ForEach(pair => { pair.Value.LoadAutomation(pair.Key); });
                contracts.ForEach(savedContract => {
                    if (savedContract.prototype == null) {
                        return;
                    }
                
                    // Saved contracts are matched by their own Matches predicate; a miss only logs
                    // a warning and leaves the prototype unset.
                    Contract contract = contractController.Contracts.FirstOrDefault(savedContract.Matches);
                    if (contract != null) {
                        contract.Prototype = savedContract.prototype.Load(trainController);
                    } else {
                        Debug.LogWarning($"Contract {savedContract.ContractNumber} not found.");
                    }
                });
            }
            
            /// <summary>
            /// Restores each contract's active schedule by the same matching as LoadPrototypes;
            /// unmatched entries are logged and skipped.
            /// </summary>
            public void LoadActiveSchedules(ContractController contractController) {
                contracts.ForEach(savedContract => {
                    if (savedContract.activeSchedule == null) {
                        return;
                    }
                
                    Contract contract = contractController.Contracts.FirstOrDefault(savedContract.Matches);
                    if (contract != null) {
                        contract.ActiveSchedule = savedContract.activeSchedule.Load();
                    } else {
                        Debug.LogWarning($"Contract {savedContract.ContractNumber} not found.");
                    }
                });
            }
        }
    }
}
