/*
 * Keeps the scheduled trains in memory, keyed by Uuid, and saves and restores them. Each train is
 * saved as a full snapshot, and links to other trains and to a contract are stored as references.
 * Loading runs in two passes: first every train is rebuilt and added, then the convert links are
 * resolved by Uuid against the refilled repository. The second pass depends on that order, because
 * a link can point to any train in the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contract;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using JetBrains.Annotations;
using UnityEngine;

namespace Game
{
    public class ScheduledTrainRepository
    {
        private readonly Dictionary<string, ScheduledTrain> trains = new Dictionary<string, ScheduledTrain>();

        public void SetTrains(IEnumerable<ScheduledTrain> scheduledTrains)
        {
            foreach (var scheduledTrain in scheduledTrains)
            {
                Debug.Log("Adding " + scheduledTrain);
                // Dictionary.Add throws on a Uuid already present, unlike AddTrain, which logs a
                // warning and skips.
                trains.Add(scheduledTrain.Uuid, scheduledTrain);
            }
        }

        [CanBeNull]
        public ScheduledTrain GetTrainByUuid(string uuid)
        {
            // A missing Uuid logs a warning and returns null instead of throwing.
            if (!trains.ContainsKey(uuid))
            {
                Debug.LogWarning("ScheduledTrain #" + uuid + " not found in ScheduledTrainRepository.");
                return null;
            }

            return trains[uuid];
        }

        public void AddTrain(ScheduledTrain scheduledTrain)
        {
            if (trains.ContainsKey(scheduledTrain.Uuid))
            {
                Debug.LogWarning($"{scheduledTrain} + already in the repository.");
                return;
            }

            trains.Add(scheduledTrain.Uuid, scheduledTrain);
        }

        public void Clear()
        {
            trains.Clear();
        }

        [Serializable]
        public class SavedScheduledTrainFull
        {
            private readonly string uuid;
            private readonly string reportingNumber;
            private readonly float maxSpeed;
            private readonly List<StationVisit.SavedStationVisit> visits;
            private readonly string origin;
            private readonly string destination;
            private readonly List<Vehicle.SavedVehicle> vehicles;
            /// <summary>
            /// Saved as references and not as full trains, so the link is resolved later by
            /// LoadConverts.
            /// </summary>
            private readonly ScheduledTrain.SavedScheduledTrainReference convertsTo;
            private readonly ScheduledTrain.SavedScheduledTrainReference convertsFrom;
            private readonly bool prototype;
            private readonly Contract.Contract.SavedContractReference contract;
            private readonly int? OrdinalInContract;
            private readonly bool disposed;
            private readonly bool keepAtTerminus;
            
            [NonSerialized]
            private readonly ScheduledTrain original;

            public SavedScheduledTrainFull(ScheduledTrain scheduledTrain)
            {
                uuid = scheduledTrain.Uuid;
                reportingNumber = scheduledTrain.ReportingNumber;
                maxSpeed = scheduledTrain.MaxSpeed;
                visits = scheduledTrain.Visits
                    .Select(visit => new StationVisit.SavedStationVisit(visit)).ToList();
                origin = scheduledTrain.Origin;
                destination = scheduledTrain.Destination;
                vehicles = scheduledTrain.Vehicles.Select(vehicle => new Vehicle.SavedVehicle(vehicle)).ToList();
                if (scheduledTrain.ConvertsTo != null)
                {
                    convertsTo =
                        new ScheduledTrain.SavedScheduledTrainReference(scheduledTrain.ConvertsTo);
                }
                if (scheduledTrain.ConvertsFrom != null)
                {
                    convertsFrom =
                        new ScheduledTrain.SavedScheduledTrainReference(scheduledTrain.ConvertsFrom);
                }

                prototype = scheduledTrain.IsPrototype;
                if (scheduledTrain.Contract != null)
                {
                    contract =
                        new Contract.Contract.SavedContractReference(scheduledTrain.Contract);
                }
                OrdinalInContract = scheduledTrain.OrdinalInContract;
                disposed = scheduledTrain.Disposed;
                keepAtTerminus = scheduledTrain.KeepAtTerminus;
                original = scheduledTrain;
            }

            public ScheduledTrain Load(ContractController contractController)
            {
                var stationVisits = visits.Select(savedVisit => savedVisit.Load()).ToList();
                var vehicleList = vehicles.Select(savedVehicle => savedVehicle.Load()).ToList();
                var loadedContract = contract?.Load(contractController);
                // The loaded contract is passed to the constructor and is also assigned again
                // below along with the other restored properties.
                var scheduledTrain = new ScheduledTrain(uuid, reportingNumber, maxSpeed, stationVisits, vehicleList, prototype, loadedContract);
                scheduledTrain.Origin = origin;
                scheduledTrain.Destination = destination;
                scheduledTrain.Contract = loadedContract;
                scheduledTrain.OrdinalInContract = OrdinalInContract;
                scheduledTrain.Disposed = disposed;
                scheduledTrain.KeepAtTerminus = keepAtTerminus;
                return scheduledTrain;
            }

            /// <summary>
            /// Must run after every train has been added by Load; otherwise GetTrainByUuid warns
            /// and this train's links are left unset.
            /// </summary>
            public void LoadConverts(ScheduledTrainRepository scheduledTrainRepository)
            {
                if (convertsFrom == null && convertsTo == null)
                {
                    return;
                }
                var scheduledTrain = scheduledTrainRepository.GetTrainByUuid(uuid);
                if (scheduledTrain == null)
                {
                    return;
                }
                if (convertsFrom != null)
                {
                    scheduledTrain.ConvertsFrom = convertsFrom.Load();
                }
                if (convertsTo != null)
                {
                    scheduledTrain.ConvertsTo = convertsTo.Load();
                }
            }
        }

        [Serializable]
        public class SavedScheduledTrainRepository
        {
            private readonly List<SavedScheduledTrainFull> savedTrains;
            
            public SavedScheduledTrainRepository(ScheduledTrainRepository scheduledTrainRepository)
            {
                savedTrains = scheduledTrainRepository.trains.Values
                    .Select(train => { Debug.Log("Saving + " + train);
                        return new SavedScheduledTrainFull(train);
                    }).ToList();
            }

            public void Load(ScheduledTrainRepository scheduledTrainRepository, ContractController contractController)
            {
                // Clearing first keeps SetTrains from throwing on Uuids left from the current
                // session.
                scheduledTrainRepository.Clear();
                scheduledTrainRepository.SetTrains(savedTrains
                    .Select(train => train.Load(contractController)).ToList());
                savedTrains.ForEach(train =>
                {
                    train.LoadConverts(scheduledTrainRepository);
                });
            }
        }
    }
}
