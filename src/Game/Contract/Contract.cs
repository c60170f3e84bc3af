/*
 * Contract holds the terms of a recurring train service: train type, origin, destination, an
 * optional mandatory stop, period, how many dispatches are mandatory, and its payment and
 * penalties. It also carries runtime links to a prototype train, an active schedule and
 * automations. Status starts at NEW. Two contracts count as equal when their train type and
 * contract number match. SavedContract copies the state for serialization, and its Load rebuilds
 * the contract without prototype, schedule or automation, which the caller restores afterwards
 * through the public reference fields and LoadAutomation. SavedContractReference finds a contract
 * again by its number alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Automation;
using Game.Railroad;
using Game.Schedule;
using Game.Topology;
using Game.Train;
using UnityEngine;

namespace Game.Contract {
    public class Contract {
        public readonly TrainType TrainType;
        public readonly ReuseMode ReuseMode;
        public readonly int ContractNumber;
        public readonly ContractedStationVisit Origin;
        public readonly ContractedStationVisit Destination;
        /// <summary>
        /// May be null, unlike Origin and Destination; SavedContract saves and reloads it only when
        /// present.
        /// </summary>
        public readonly ContractedStationVisit MandatoryStop;
        public StationVisit OriginFromPrototype;
        public StationVisit DestinationFromPrototype;
        public readonly bool StopsAtEveryStation;
        public readonly TimeSpan Period;
        public int MandatoryCount;
        /// <summary>
        /// Counts dispatches against MandatoryCount; RejectPenalization charges for the difference.
        /// </summary>
        public int DispatchedCount;
        public readonly TimeSpan OfferedUntil;

        public DistanceMatrix<Station, AutoBlock>.RoutingResult RoutingResult {get;set;}
        public int PaymentPerTrain { get; set; }
        public int DelayPenalization { get; set; }
        public int WrongPlatformPenalization { get; set; }
        /// <summary>
        /// Computed on every read as double the per-train payment, for example 500 gives 1000.
        /// </summary>
        public int MissedStopPenalization => PaymentPerTrain * 2;

        public Train.Train Prototype { get; set;}
        public ScheduledTrain ActiveSchedule { get; set;}
        public List<TrainAutomation> Automation = new List<TrainAutomation>();
        
        public ContractStatus Status { get; set; }
        
        public int MaxSpeed => TrainTypeConfig.MaxSpeed(TrainType);

        public Contract(
            TrainType trainType,
            ReuseMode reuseMode,
            int contractNumber,
            ContractedStationVisit origin,
            ContractedStationVisit destination,
            ContractedStationVisit mandatoryStop,
            bool stopsAtEveryStation,
            TimeSpan period,
            int mandatoryCount,
            TimeSpan offeredUntil
        ) {
            TrainType = trainType;
            ReuseMode = reuseMode;
            ContractNumber = contractNumber;
            Origin = origin;
            Destination = destination;
            MandatoryStop = mandatoryStop;
            StopsAtEveryStation = stopsAtEveryStation;
            Period = period;
            MandatoryCount = mandatoryCount;
            OfferedUntil = offeredUntil;
            Status = ContractStatus.NEW;
        }

        /// <summary>
        /// A new array is built on each read; any status outside these five makes the contract not
        /// rejectable.
        /// </summary>
        public bool IsRejectable => new[] {
                ContractStatus.NEW,
                ContractStatus.TRIAL,
                ContractStatus.ACCEPTED,
                ContractStatus.ACTIVE,
                ContractStatus.FULFILLED
            }.Contains(Status);

        /// <summary>
        /// Charges the full payment for every mandatory train not yet dispatched: MandatoryCount
        /// 10, DispatchedCount 4 and PaymentPerTrain 500 give (10 - 4) * 500 = 3000.
        /// </summary>
        public int RejectPenalization => (MandatoryCount - DispatchedCount) * PaymentPerTrain;

        /// <summary>
        /// True only when a prototype exists and every node it occupies is a Track belonging to the
        /// origin station. One non-Track node, such as a switch, makes the result false. With no
        /// occupied nodes at all, All returns true.
        /// </summary>
        public bool PrototypeInOrigin => Prototype != null && Prototype.occupiedNodes.All(node => {
            var track = node as Track;
            if (track == null) {
                return false;
            }

            return track.Station == Origin.Station;
        });

        /// <summary>
        /// Contract numbers alone are not unique here: the same number with a different train type
        /// is a different contract.
        /// </summary>
        private bool Equals(Contract other) {
            return TrainType == other.TrainType && ContractNumber == other.ContractNumber;
        }

        public override bool Equals(object obj) {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Compares exact runtime types, so an instance of a derived type never equals a base
            // Contract.
            if (obj.GetType() != GetType()) return false;
            return Equals((Contract) obj);
        }

        /// <summary>
        /// Hashes the same two fields that Equals compares, so equal contracts always hash alike.
        /// The unchecked block lets the multiplication by 397 wrap instead of throwing on overflow.
        /// </summary>
        public override int GetHashCode() {
            unchecked {
                return ((int) TrainType * 397) ^ ContractNumber;
            }
        }

        [Serializable]
        public class SavedContract {
            private readonly TrainType trainType;
            private readonly ReuseMode reuseMode;
            public readonly int ContractNumber;
            private readonly ContractedStationVisit.SavedContractedStationVisit origin;
            private readonly ContractedStationVisit.SavedContractedStationVisit destination;
            private readonly ContractedStationVisit.SavedContractedStationVisit mandatoryStop;
            private readonly StationVisit.SavedStationVisit originFromPrototype;
            private readonly StationVisit.SavedStationVisit destinationFromPrototype;
            private readonly bool stopsAtEveryStation;
            private readonly TimeSpan period;
            private readonly int count;
            private readonly TimeSpan offeredUntil;
            private readonly int paymentPerTrain;
            private readonly int delayPenalization;
            private readonly int wrongPlatformPenalization;
            private readonly int dispatchedCount;
            /// <summary>
            /// Public so the loading code can resolve the prototype train and schedule itself,
            /// because Load leaves both unset. They stay null when the contract had none.
            /// </summary>
            public readonly Train.Train.SavedTrainReference prototype;
            public readonly ScheduledTrain.SavedScheduledTrainReference activeSchedule;
            private readonly ContractStatus status;
            private readonly List<TrainAutomation.SavedTrainAutomation> automation;

            /// <summary>
            /// Not written to the save data; it only links a freshly made SavedContract back to its
            /// live contract.
            /// </summary>
            [NonSerialized]
            private readonly Contract original;

            /// <summary>
            /// Matches the loaded contract this one stands for: train type and number, as
            /// AddContract tells contracts apart.
            /// </summary>
            public bool Matches(Contract contract) => contract.TrainType == trainType && contract.ContractNumber == ContractNumber;

            /// <summary>
            /// Optional parts, such as the mandatory stop, prototype, schedule and prototype
            /// visits, are saved only when set; otherwise their fields stay null and Load skips
            /// them.
            /// </summary>
            public SavedContract(Contract contract) {
                trainType = contract.TrainType;
                reuseMode = contract.ReuseMode;
                ContractNumber = contract.ContractNumber;
                period = contract.Period;
                count = contract.MandatoryCount;
                offeredUntil = contract.OfferedUntil;
                if (contract.Prototype != null) {
                    prototype = new Train.Train.SavedTrainReference(contract.Prototype);
                }
                if (contract.ActiveSchedule != null) {
                    activeSchedule = new ScheduledTrain.SavedScheduledTrainReference(contract.ActiveSchedule);
                }
                origin = new ContractedStationVisit.SavedContractedStationVisit(contract.Origin);
                destination = new ContractedStationVisit.SavedContractedStationVisit(contract.Destination);
                if (contract.MandatoryStop != null) {
                    mandatoryStop = new ContractedStationVisit.SavedContractedStationVisit(contract.MandatoryStop);
                }
                stopsAtEveryStation = contract.StopsAtEveryStation;
                status = contract.Status;
                paymentPerTrain = contract.PaymentPerTrain;
                delayPenalization = contract.DelayPenalization;
                wrongPlatformPenalization = contract.WrongPlatformPenalization;
                if (contract.OriginFromPrototype != null) {
                    originFromPrototype = new StationVisit.SavedStationVisit(contract.OriginFromPrototype);
                }
                if (contract.DestinationFromPrototype != null) {
                    destinationFromPrototype = new StationVisit.SavedStationVisit(contract.DestinationFromPrototype);
                }
                dispatchedCount = contract.DispatchedCount;
                original = contract;
                automation = contract.Automation.Select(trainAutomation => new TrainAutomation.SavedTrainAutomation(trainAutomation)).ToList();
            }

            /// <summary>
            /// The constructor always sets Status to NEW. The object initializer runs afterwards
            /// and overwrites it with the saved status, together with the payments, penalties,
            /// dispatched count and prototype visits.
            /// </summary>
            public Contract Load() {
                var o = origin.Load();
                var d = destination.Load();
                var intermediateStop = mandatoryStop?.Load();
                var op = originFromPrototype?.Load();
                var dp = destinationFromPrototype?.Load();
                return new Contract(trainType, reuseMode, ContractNumber, o, d, intermediateStop, stopsAtEveryStation, period, count, offeredUntil) {
                    Status = status,
                    PaymentPerTrain = paymentPerTrain,
                    DelayPenalization = delayPenalization,
                    WrongPlatformPenalization = wrongPlatformPenalization,
                    OriginFromPrototype = op,
                    DestinationFromPrototype = dp,
                    DispatchedCount = dispatchedCount
                };
            }

            /// <summary>
            /// Replaces the contract's whole Automation list with freshly loaded automations rather
            /// than adding to it.
            /// </summary>
            public void LoadAutomation(Contract contract) {
                contract.Automation = automation.Select(trainAutomation => trainAutomation.Load()).ToList();
            }
        }

        [Serializable]
        public class SavedContractReference {
            /// <summary>
            /// Only the number is stored, not the train type, so this reference ignores train type
            /// even though contract equality does not.
            /// </summary>
            private readonly int contractNumber;

            public SavedContractReference(Contract contract) {
                contractNumber = contract.ContractNumber;
            }

            /// <summary>
            /// Returns the first contract with a matching number. When none matches, it logs a
            /// warning and returns null, so callers must handle null.
            /// </summary>
            public Contract Load(ContractController contractController) {
                var contract = contractController.Contracts.FirstOrDefault(c => c.ContractNumber == contractNumber);
                if (contract == null) {
                    Debug.LogWarning("Contract " + contractNumber + " not found.");
                }
                return contract;
            }
        }
    }
}
