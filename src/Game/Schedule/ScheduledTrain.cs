/*
 * Holds one train's run: an ordered list of station visits, its vehicles, its maximum speed and
 * its contract links, all identified by a UUID. Equality, hashing and save references all rely on
 * that UUID alone. The first visit decides where and when the train is prepared. SetConversion
 * chains two trains so the second starts at the first's final station, at its departure time and
 * on its track. SavedScheduledTrainReference keeps only the UUID and resolves it through the
 * global repository on load, so the train must already be registered there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contract;
using Game.Railroad;
using Game.Train;

namespace Game.Schedule
{
    public class ScheduledTrain
    {
        public readonly string Uuid;
        public readonly string ReportingNumber;
        public readonly float MaxSpeed;
        public readonly List<StationVisit> Visits;
        public List<Vehicle> Vehicles { get; private set; }
        public string Origin;
        public string Destination;
        public ScheduledTrain ConvertsTo;
        public ScheduledTrain ConvertsFrom;
        public readonly bool IsPrototype;
        public Contract.Contract Contract;
        public int? OrdinalInContract = null;
        public bool KeepAtTerminus = false;
        
        public bool Disposed;

        /// <summary>
        /// A non-stop first visit is prepared at its passing time, and a stopping one a minute
        /// before arrival: From 08:00 gives 07:59. An empty Visits list makes this throw.
        /// </summary>
        public TimeSpan PrepareTime =>
            Visits[0].NonStop ? Visits[0].From : Visits[0].From.Subtract(TimeSpan.FromMinutes(1));

        public Station FirstStation =>
            Visits[0].Station;

        public Track PrepareTrack =>
            Visits[0].Track;
        
        /// <summary>
        /// visits must not be null. A null uuid is replaced by a fresh GUID string, so every train
        /// has an identity for Equals and GetHashCode.
        /// </summary>
        public ScheduledTrain(string uuid, string reportingNumber, float maxSpeed, 
            List<StationVisit> visits, List<Vehicle> vehicles, bool isPrototype, Contract.Contract contract)
        {
            if (visits == null)
                throw new ArgumentNullException("visits");
            if (uuid == null)
                uuid = Guid.NewGuid().ToString();
            Uuid = uuid;
            ReportingNumber = reportingNumber;
            MaxSpeed = maxSpeed;
            Visits = visits;
            Vehicles = vehicles;
            IsPrototype = isPrototype;
            Contract = contract;
        }

        /// <summary>
        /// Links both trains to each other and clears KeepAtTerminus. The follow-on train's first
        /// visit then starts at this train's last departure time (To) and uses its last track, so
        /// it leaves from where this one ends.
        /// </summary>
        public void SetConversion(ScheduledTrain convertsTo)
        {
            ConvertsTo = convertsTo;
            convertsTo.ConvertsFrom = this;
            KeepAtTerminus = false;
            if (!convertsTo.Visits.First().Station.Equals(Visits.Last().Station))
            {
                throw new Exception("Bad station for conversion train.");
            }
            convertsTo.Visits.First().From = Visits.Last().To;
            convertsTo.Visits.First().Track = Visits.Last().Track;
        }
        
        [Serializable]
        public class SavedScheduledTrainReference
        {
            private readonly string uuid;

            public SavedScheduledTrainReference(ScheduledTrain scheduledTrain)
            {
                uuid = scheduledTrain.Uuid;
            }

            public ScheduledTrain Load()
            {
                // Returns whatever the repository currently holds under the stored UUID.
                return GameController.ScheduledTrainRepository.GetTrainByUuid(uuid);
            }
        }

        /// <summary>
        /// Two trains are equal when their UUIDs match, whatever their visits or vehicles hold.
        /// </summary>
        private bool Equals(ScheduledTrain other)
        {
            return string.Equals(Uuid, other.Uuid);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((ScheduledTrain) obj);
        }

        public override int GetHashCode()
        {
            return Uuid.GetHashCode();
        }

        public override string ToString()
        {
            return $"Schedule#{ReportingNumber}:{Uuid}";
        }
    }
}
