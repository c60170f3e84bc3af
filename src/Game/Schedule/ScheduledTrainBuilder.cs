/*
 * Builds a ScheduledTrain fluently around a running clock that starts at the spawn time. A stop
 * records arrival at the current time and moves the clock on by the dwell time. A transit moves
 * the clock without adding a visit, and a pass adds a zero-length visit at the current time. Only
 * the first visit added carries the builder's direction. PrototypeForContract has to come before
 * any contracted-visit call; it marks the train as a prototype, sets ordinal 0 and derives
 * keep-at-terminus from the contract. Build hands the collected lists to a train with a null uuid,
 * so each built train gets a new GUID.
 */
using System;
using System.Collections.Generic;
using Game;
using Game.Contract;
using Game.Railroad;
using Game.Time;
using Game.Train;

namespace Game.Schedule
{
    public class ScheduledTrainBuilder
    {
        /// <summary>
        /// 160 km/h expressed in metres per second, about 44.4.
        /// </summary>
        public static readonly float DEFAULT_MAX_SPEED = 160 / 3.6f;
        
        private readonly string reportingNumber;
        /// <summary>
        /// The running clock: the arrival time for the next stop or the passing time for the next
        /// pass.
        /// </summary>
        private TimeSpan time;
        private RailroadDirection direction;
        private float maxSpeed;
        private string origin;
        private string destination;
        private List<StationVisit> Visits = new List<StationVisit>();
        private List<Vehicle> Vehicles = new List<Vehicle>();
        private bool prototype;
        private Contract.Contract contract;
        /// <summary>
        /// Stays true until the first visit is added; only that visit gets the direction.
        /// </summary>
        private bool firstStation = true;
        private int? ordinalInContract = null;
        private bool keepAtTerminus = false;

        public ScheduledTrainBuilder(string reportingNumber, TimeSpan spawnTime, RailroadDirection direction)
        {
            this.reportingNumber = reportingNumber;
            time = spawnTime;
            this.direction = direction;
            this.maxSpeed = DEFAULT_MAX_SPEED;
        }

        /// <summary>
        /// The arrival is the current clock, and the clock then moves on by duration. At 08:00 with
        /// 2 minutes, the visit spans 08:00–08:02 and the next event starts from 08:02.
        /// </summary>
        private ScheduledTrainBuilder WithStop(Station station, int trackNumber, TimeSpan duration, bool terminus)
        {
            var arrivalTime = time;
            time = time + duration;
            StationVisit stationVisit;
            var track = StationTrack(station, trackNumber);
            if (firstStation)
            {
                stationVisit = new StationVisit(arrivalTime, time, station, track, terminus, direction);
                firstStation = false;
            }
            else
            {
                stationVisit = new StationVisit(arrivalTime, time, station, track, terminus);
            }

            Visits.Add(stationVisit);
            return this;
        }

        public ScheduledTrainBuilder WithStop(Station station, int trackNumber, TimeSpan duration)
        {
            return WithStop(station, trackNumber, duration, false);
        }
        
        public ScheduledTrainBuilder WithTerminus(Station station, int trackNumber, TimeSpan duration)
        {
            return WithStop(station, trackNumber, duration, true);
        }

        public ScheduledTrainBuilder WithStop(Station station, int trackNumber)
        {
            return this.WithStop(station, trackNumber, TrainController.DEFAULT_STOP_DURATION, false);
        }
        
        public ScheduledTrainBuilder WithTerminus(Station station, int trackNumber)
        {
            return this.WithStop(station, trackNumber, TrainController.DEFAULT_STOP_DURATION, true);
        }

        /// <summary>
        /// A pass leaves the clock unchanged; the visit's From and To both equal the current time.
        /// </summary>
        public ScheduledTrainBuilder WithPass(Station station, int trackNumber)
        {
            StationVisit stationVisit;
            var track = StationTrack(station, trackNumber);
            if (firstStation)
            {
                stationVisit = new StationVisit(time, station, track, direction);
                firstStation = false;
            }
            else
            {
                stationVisit = new StationVisit(time, station, track);
            }

            Visits.Add(stationVisit);
            return this;
        }

        /// <summary>
        /// Non-stop is checked before terminus, so a visit that is both becomes a pass. A
        /// trackNumber of 0 or less leaves the track null.
        /// </summary>
        public ScheduledTrainBuilder WithContractedStationVisit(ContractedStationVisit visit, int trackNumber)
        {
            if (contract == null)
            {
                throw new Exception("WithContractedStationVisit can be called only after PrototypeForContract call.");
            }

            if (visit.NonStop)
            {
                return WithPass(visit.Station, trackNumber);
            }
            if (visit.IsTerminus)
            {
                return WithTerminus(visit.Station, trackNumber, visit.Duration);
            }
            return WithStop(visit.Station, trackNumber, visit.Duration);
        }
        
        /// <summary>
        /// Uses track number -1, so StationTrack leaves the visit's track null.
        /// </summary>
        public ScheduledTrainBuilder WithContractedStationVisit(ContractedStationVisit visit)
        {
            if (contract == null)
            {
                throw new Exception("WithContractedStationVisit can be called only after PrototypeForContract call.");
            }
            if (visit.NonStop)
            {
                return WithPass(visit.Station, -1);
            }
            if (visit.IsTerminus)
            {
                return WithTerminus(visit.Station, -1, visit.Duration);
            }
            return WithStop(visit.Station, -1, visit.Duration);
        }

        /// <summary>
        /// Moves only the clock. At 08:02, 10 minutes of transit makes the next stop arrive at
        /// 08:12.
        /// </summary>
        public ScheduledTrainBuilder WithTransit(TimeSpan duration)
        {
            time = time + duration;
            return this;
        }
        
        public ScheduledTrainBuilder Origin(string station)
        {
            origin = station;
            return this;
        }
        
        public ScheduledTrainBuilder Destination(string station)
        {
            destination = station;
            return this;
        }
        
        public ScheduledTrainBuilder HavingPassengerCars(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Vehicles.Add(new PassengerCar());
            }

            return this;
        }
        
        public ScheduledTrainBuilder HavingCargoCars(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Vehicles.Add(new CargoCar());
            }

            return this;
        }
        
        public ScheduledTrainBuilder HavingLocomotive()
        {
            Vehicles.Add(new Locomotive());
            return this;
        }

        /// <summary>
        /// Converts whole km/h to metres per second: 72 gives 20.
        /// </summary>
        public ScheduledTrainBuilder HavingMaxSpeed(int speedKmph)
        {
            maxSpeed = speedKmph / 3.6f;
            return this;
        }

        /// <summary>
        /// ARRIVE_KEEP turns on keepAtTerminus. Every train built from this builder gets ordinal 0.
        /// </summary>
        public ScheduledTrainBuilder PrototypeForContract(Contract.Contract contract)
        {
            prototype = true;
            this.contract = contract;
            keepAtTerminus = contract.ReuseMode == ReuseMode.ARRIVE_KEEP;
            ordinalInContract = 0;
            return this;
        }

        /// <summary>
        /// A number of 0 or less returns null. A positive number that the station's Tracks does not
        /// contain throws, naming the station.
        /// </summary>
        private Track StationTrack(Station station, int trackNumber)
        {
            Track track = null;
            if (trackNumber > 0)
            {
                if (!station.Tracks.ContainsKey(trackNumber))
                {
                    throw new Exception($"Wrong track number [{trackNumber}] for station: {station.Name}");
                }

                track = station.Tracks[trackNumber];
            }

            return track;
        }

        /// <summary>
        /// The train receives this builder's Visits and Vehicles lists themselves.
        /// </summary>
        public ScheduledTrain Build()
        {
            return new ScheduledTrain(null, reportingNumber, maxSpeed, Visits, Vehicles, prototype, contract)
            {
                Destination = this.destination,
                Origin = this.origin,
                OrdinalInContract = this.ordinalInContract,
                KeepAtTerminus = keepAtTerminus
            };
        }
    }
}
