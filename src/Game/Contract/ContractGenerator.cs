/*
 * Generates random train contracts. RandomContract draws a distance limit and asks RandomByType,
 * which draws a train type once and calls the matching generator. Each generator draws a routing,
 * picks stations by weighted roulette, builds the contract, routes it through the contract
 * controller, and sets payment and penalties from a rounded Gaussian. An attempt fails when it
 * returns null or throws WheelFailedException because every weight is zero, and
 * GenerateWithRetries turns either case into up to ten retries at each nested level. The shared
 * Random and the growing maxKnownDistance carry over between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using Game.Time;
using Game.Train;
using UnityEngine;
using Random = System.Random;

namespace Game.Contract
{
    public class ContractGenerator 
    {

        private enum TrainRouting
        {
            BORDER2BORDER,
            BORDER2STATION,
            STATION2BORDER,
            STATION2STATION
        }

        /// <summary>
        /// RouletteWheel throws this when all weights are zero; GenerateWithRetries catches only
        /// this exception type and counts it as a failed attempt.
        /// </summary>
        private class WheelFailedException : Exception
        {
            public WheelFailedException() : base()
            {
            }
        }
        

        private readonly ContractController contractController;
        private readonly Random random = new Random();
        /// <summary>
        /// This holds the largest route distance seen so far, starting at 20, and it bounds the
        /// random distance limit in RandomContract.
        /// </summary>
        private int maxKnownDistance = 20;

        public ContractGenerator(ContractController contractController)
        {
            this.contractController = contractController;
        }

        public Contract RandomContract()
        {
            // The limit is uniform in 1..maxKnownDistance, for example 1..20 at first.
            int maxDistance = random.Next(maxKnownDistance) + 1;
            Contract contract = GenerateWithRetries(() =>
            {
                Contract contract = RandomByType();
                if (contract == null)
                {
                    return null;
                }

                // This is updated before the limit check, so rejected contracts still widen later
                // limits: a contract of distance 35 rejected under a limit of 12 raises the range
                // to 1..35.
                maxKnownDistance = Math.Max(maxKnownDistance, contract.RoutingResult.Distance);
                if (contract.RoutingResult.Distance > maxDistance)
                {
                    return null;
                }

                return contract;
            });
            if (contract != null)
            {
                Debug.Log($"Random contract with distance of {contract.RoutingResult.Distance} for maxDistance {maxDistance}");
            }
            return contract;
        }

        private Contract RandomByType()
        {
            // The cumulative weights are 0.3, 0.58, 0.58 and 1.0, so draws below 0.3 give freight,
            // draws below 0.58 give IC, and the rest give commuter; index 2 has zero width and is
            // never chosen. The type is fixed before the retries, so every attempt uses it.
            int type = RouletteWheel(/*Freight*/0.3, /* IC */ 0.28, 0, /* COMMUTER */ 0.42);
            
            return GenerateWithRetries(() =>
            {
                Contract contract;
                
                switch (type)
                {
                    case 0:
                        contract = RandomFreightContract();
                        break;
                    case 1:
                        contract = RandomICContract();
                        break;
                    case 2:
                        contract = RandomRegContract();
                        break;
                    default:
                        contract = RandomCommuterContract();
                        break;
                }

                if (contract == null)
                {
                    return null;
                }
                // A contract is kept only if its origin, destination or mandatory stop is an
                // active station.
                if (contract.Origin.Station.Active)
                {
                    return contract;
                }
                if (contract.Destination.Station.Active)
                {
                    return contract;
                }

                if (contract.MandatoryStop != null && contract.MandatoryStop.Station.Active)
                {
                    return contract;
                }

                return null;

            });
        }

        
        #region Freight

        private Contract RandomFreightContract()
        {
            // A border origin gives an ARRIVE mode and a station origin a SPAWN mode; a border
            // destination gives EXIT and a station destination gives DISAPPEAR.
            TrainRouting routing = (TrainRouting) RouletteWheel(/*BORDER2BORDER*/0.5, /*BORDER2STATION*/0.2,
                /* STATION2BORDER */ 0.2, /* STATION2STATION */ 0.1);

            ReuseMode reuseMode;
            
            switch (routing)
            {
                case TrainRouting.BORDER2BORDER:
                    reuseMode = ReuseMode.ARRIVE_EXIT;
                    break;
                case TrainRouting.BORDER2STATION:
                    reuseMode = ReuseMode.ARRIVE_DISAPPEAR;
                    break;
                case TrainRouting.STATION2BORDER:
                    reuseMode = ReuseMode.SPAWN_EXIT;
                    break;
                case TrainRouting.STATION2STATION:
                    reuseMode = ReuseMode.SPAWN_DISAPPEAR;
                    break;
                default:
                    throw new NotImplementedException("Unknown routing: " + routing);
            }


            // Border routings start from a border station and station routings from a non-border
            // one; the same rule picks the destination below.
            Station originStation = RandomStation(routing == TrainRouting.BORDER2BORDER || routing == TrainRouting.BORDER2STATION, TrainType.FREIGHT);
            if (originStation == null)
            {
                return null;
            }
            bool spawnMode = routing == TrainRouting.STATION2BORDER || routing == TrainRouting.STATION2STATION;
            ContractedStationVisit originVisit = new ContractedStationVisit(originStation, !spawnMode, false);

            Station destinationStation = RandomStation(routing == TrainRouting.BORDER2BORDER || routing == TrainRouting.STATION2BORDER, TrainType.FREIGHT);
            if (destinationStation == null)
            {
                return null;
            }
            bool leaveMode = routing == TrainRouting.BORDER2STATION || routing == TrainRouting.STATION2STATION;
            ContractedStationVisit destinationVisit = new ContractedStationVisit(destinationStation, !leaveMode, leaveMode);

            ContractedStationVisit middleStation = null;
            
            // A middle stop is tried half the time, and always when both ends are the same
            // station. In that case, failing to find a stop drops the contract; otherwise the
            // contract goes ahead without one.
            if (random.NextDouble() < 0.5 || originStation == destinationStation)
            {
                middleStation = GenerateWithRetries(() =>
                {
                    Station station = RandomStation(false, TrainType.FREIGHT);
                    // The stop must be a non-border station that differs from both ends; a clash
                    // just counts as a retry.
                    if (station == null || station == originStation || station == destinationStation)
                    {
                        return null;
                    }

                    return new ContractedStationVisit(station, TimeSpan.FromMinutes(15), false);
                });

                if (middleStation == null && originStation == destinationStation)
                {
                    return null;
                }
            }

            // The offset is 3 to 12 minutes from the current game time.
            int offset = random.Next(10) + 3;
            TimeSpan startTime = TimeController.CeilToNextMinute(contractController.TimeController.CurrentTime, TimeSpan.FromMinutes(offset));

            Contract contract = new Contract(TrainType.FREIGHT, reuseMode, random.Next(100, 999), originVisit, destinationVisit,
                middleStation,
                false, TimeSpan.FromHours(1),
                5, startTime);
            
            contract.RoutingResult = contractController.DetermineNoShuntingRouting(contract);
            // Payment centres on 1000 per unit of route distance, so a distance of 5 gives a mean
            // of 5000, rounded to thousands.
            contract.PaymentPerTrain = GaussianRounded(1000 * contract.RoutingResult.Distance, 1000);
            contract.DelayPenalization = GaussianRounded(200, 50);
            contract.WrongPlatformPenalization = GaussianRounded(100, 50);
                
            return contract;
        }

        #endregion

        #region IC
        
        private Contract RandomICContract()
        {
            // Only three weights are given, so STATION2STATION is never drawn and this wheel never
            // reaches the default case; every routing uses ARRIVE_EXIT.
            TrainRouting routing = (TrainRouting) RouletteWheel(/*BORDER2BORDER*/0.6, /*BORDER2STATION*/0.2,
                /* STATION2BORDER */ 0.2);
            
            ReuseMode reuseMode;
            
            switch (routing)
            {
                case TrainRouting.BORDER2BORDER:
                    reuseMode = ReuseMode.ARRIVE_EXIT;
                    break;
                case TrainRouting.BORDER2STATION:
                    reuseMode = ReuseMode.ARRIVE_EXIT;
                    break;
                case TrainRouting.STATION2BORDER:
                    reuseMode = ReuseMode.ARRIVE_EXIT;
                    break;
                default:
                    throw new NotImplementedException("Unknown / unsupported routing: " + routing);
            }

            Station originStation = RandomStation(routing == TrainRouting.BORDER2BORDER || routing == TrainRouting.BORDER2STATION, TrainType.IC);
            if (originStation == null)
            {
                return null;
            }
            bool spawnMode = routing == TrainRouting.STATION2BORDER;
            ContractedStationVisit originVisit = new ContractedStationVisit(originStation, !spawnMode, false);

            Station destinationStation = RandomStation(routing == TrainRouting.BORDER2BORDER || routing == TrainRouting.STATION2BORDER, TrainType.IC);
            if (destinationStation == null)
            {
                return null;
            }
            bool leaveMode = routing == TrainRouting.BORDER2STATION || routing == TrainRouting.STATION2STATION;
            ContractedStationVisit destinationVisit = new ContractedStationVisit(destinationStation, !leaveMode, false);

            // This is checked only after both ends exist: a contract from a station to itself is
            // dropped.
            if (originStation == destinationStation)
            {
                return null;
            }
            
            ContractedStationVisit middleStation = null;

            if (routing == TrainRouting.BORDER2BORDER)
            {
                // Candidate stops are all stations 90% of the time; otherwise they are only the
                // stations on the no-shunting route between the two ends.
                List<Station> stations = RouletteWheel(0.9, 0.1) == 0 ? new List<Station>(GameController.StationRepository.GetStations()) : contractController.DetermineNoShuntingRouting(originStation, destinationStation).Route;
 
                // Missing stations without ic weight, we need it.
                if (GameController.StationRepository.GetStations().Any(station => !station.Weights.ContainsKey(TrainType.IC)))
                {
                    Station s = GameController.StationRepository.GetStations().First(station => !station.Weights.ContainsKey(TrainType.IC));
                    Debug.Log("Station without ic weigth" + s.Name);
                }
                // This picks the non-border station with the highest positive IC weight, excluding
                // both ends; if none qualifies, the contract has no middle stop.
                Station middleStationStation = stations
                    .Where(station => station != originStation && station != destinationStation && !station.BorderStation && station.Weights.ContainsKey(TrainType.IC))
                    .OrderByDescending(station => station.Weights[TrainType.IC])
                    .Where(station => station.Weights[TrainType.IC] > 0)
                    .FirstOrDefault();
                if (middleStationStation != null)
                {
                    middleStation = new ContractedStationVisit(middleStationStation, false, false);
                }
            }
            else
            {
                // For a route that starts or ends at a normal station, that station becomes the
                // middle stop and the end itself moves to its closest coach yard. For example,
                // STATION2BORDER from station X runs from X's coach yard, stops at X and exits at
                // the border. An inactive coach yard drops the contract.
                middleStation = routing == TrainRouting.STATION2BORDER ? originVisit : destinationVisit;
                Station closestCoach = GameController.StationRepository.GetStationByRef(middleStation.Station.ClosestCoachYardRef);
                if (!closestCoach.Active)
                {
                    return null;
                }
                ContractedStationVisit coachStation = new ContractedStationVisit(closestCoach, true, false);
                if (routing == TrainRouting.STATION2BORDER)
                {
                    originVisit = coachStation;
                }
                else
                {
                    destinationVisit = coachStation;
                }
            }
            int offset = random.Next(10) + 3;
            TimeSpan startTime = Game.Time.TimeController.CeilToNextMinute(contractController.TimeController.CurrentTime, TimeSpan.FromMinutes(offset));

            Contract contract = new Contract(TrainType.IC, reuseMode, random.Next(100, 999), originVisit, destinationVisit,
                middleStation,
                false, TimeSpan.FromHours(1),
                10, startTime);
            
            contract.RoutingResult = contractController.DetermineNoShuntingRouting(contract);
            contract.PaymentPerTrain = GaussianRounded(1000 * contract.RoutingResult.Distance, 1000);
            contract.DelayPenalization = GaussianRounded(1000, 100);
            contract.WrongPlatformPenalization = GaussianRounded(1000, 100);
                
            return contract;
        }
        #endregion


        #region Reg
        private Contract RandomRegContract()
        {
            return null;
        }
        #endregion

        #region Commuter
        
        private Contract RandomCommuterContract()
        {
            
            // Only BORDER2STATION (40%) or STATION2BORDER (60%) can be drawn, and the choice is
            // made once, so every retry below reuses it.
            TrainRouting routing = (TrainRouting) RouletteWheel(/*BORDER2BORDER*/0, /*BORDER2STATION*/0.4,
                /* STATION2BORDER */ 0.6, /* STATION2STATION */ 0);

            // These locals are captured by the retry lambda and assigned inside it on every
            // attempt.
            ReuseMode reuseMode;
            ContractedStationVisit origin;
            ContractedStationVisit destination;

            return GenerateWithRetries(() =>
            {
              
            switch (routing)
            {
                case TrainRouting.BORDER2STATION:
                    // FALL / SPRING
                    // Leave a train, depart new train on the same platform
                    reuseMode = ReuseMode.ARRIVE_KEEP;
      
                    // This case is an arrival from a border station to a non-border station, using
                    // ARRIVE_KEEP.
                    Station originStation = RandomStation(true, TrainType.COMMUTER);
                    if (originStation == null)
                    {
                        return null;
                    }
                    origin = new ContractedStationVisit(originStation, false, false);

                    Station destinationStation = RandomStation(false, TrainType.COMMUTER);
                    if (destinationStation == null)
                    {
                        return null;
                    }
                    destination = new ContractedStationVisit(destinationStation, false, true);
                    break;
                case TrainRouting.STATION2BORDER:
                    // SUMMER / WINTER
                    // Keep a train on the platform, depart a train from another place
                    reuseMode = ReuseMode.REUSE_EXIT;
                    
                    // This case departs from a station where a commuter train waits for reuse and
                    // ends at an active border station.
                    Station originStationWithFreeTrain = RandomStationWithFreeTrain(TrainType.COMMUTER);
                    if (originStationWithFreeTrain == null)
                    {
                        return null;
                    }
                    origin = new ContractedStationVisit(originStationWithFreeTrain, false, false);

                    Station destinationBorderStation = RandomStation(TrainType.COMMUTER, station => station.BorderStation && station.Active);
                    if (destinationBorderStation == null)
                    {
                        return null;
                    }
                    destination = new ContractedStationVisit(destinationBorderStation, false, false);
                    break;
                default:
                    throw new NotImplementedException("Commuter contract for routing " + routing);
            }
            int offset = random.Next(10) + 3;
            TimeSpan startTime = Game.Time.TimeController.CeilToNextMinute(contractController.TimeController.CurrentTime, TimeSpan.FromMinutes(offset));
            
            Contract contract = new Contract(TrainType.COMMUTER, reuseMode, random.Next(100, 999), origin, destination,
                null,
                true, TimeSpan.FromHours(1),
                10, startTime);

            // Commuter contracts use bidirectional routing, whereas freight and IC use no-shunting
            // routing.
            contract.RoutingResult = contractController.DetermineBidirectionalRouting(contract);
            contract.PaymentPerTrain = GaussianRounded(1000 * contract.RoutingResult.Distance, 1000);
            contract.DelayPenalization = GaussianRounded(1000, 100);
            contract.WrongPlatformPenalization = GaussianRounded(1000, 100);

            return contract;
            
            });
        }
        #endregion
        

        #region Helper functions

        private static T GenerateWithRetries<T>(Func<T> resultGenerator)
        {
            // There are at most ten attempts; a WheelFailedException or a null result moves on to
            // the next one, while any other exception escapes. Because the retries nest,
            // RandomContract can run up to 10 × 10 × 10 commuter generator calls.
            for (int i = 0; i < 10; i++)
            {
                T result;
                try
                {
                    result = resultGenerator.Invoke();
                }
                catch (WheelFailedException)
                {
                    continue;
                }
                if (result != null)
                {
                    return result;
                }
            }
            // After ten failures this is null for the contract and visit types used here.
            return default(T);
        }
        
        private int GaussianRounded(int mean, int range)
        {
            //Standard normal distribution using Box-Muller transform.
            double u1 = 1.0-random.NextDouble(); //uniform(0,1] random doubles
            double u2 = 1.0-random.NextDouble();
            double standard = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(2.0 * Math.PI * u2);
            // standard is a standard normal draw; the result is spread by twice the range, rounded
            // to a multiple of range and never allowed below range. For example, mean 5000, range
            // 1000 and standard 0.6 give 5000 + 1200 = 6200, which rounds to 6000; a draw of -3
            // gives -1000, which is raised to 1000.
            double value = mean + 2 * range * standard;
            return Math.Max(range, Round(value, range));
        }
        
        public static int Round(double value, int range) {
            // Math.Round rounds halves to even, so 2500 with range 1000 becomes 2000, not 3000.
            return (int)Math.Round(value / range) * range; 
        }

        private Station RandomStation(bool borderStation, TrainType trainType)
        {
            return RandomStation(trainType, station => station.BorderStation == borderStation);
        }

        private Station RandomStationWithFreeTrain(TrainType trainType)
        {
            // Each train waiting for reuse under a contract of this type contributes one station,
            // so a station with two such trains is twice as likely to be picked.
            List<Station> stations = contractController.TrainController.Trains.Where(train =>
                    train.WaitingForReuse && train.Schedule.Contract != null &&
                    train.Schedule.Contract.TrainType == trainType)
                .Select(train =>
                {
                    // The station comes from the first occupied track that has a station, or else
                    // from the train's last visit.
                    Track track = train.OccupiedNodes.OfType<Track>().FirstOrDefault(track => track.Station != null);
                    if (track != null)
                    {
                        return track.Station;
                    }
                    return train.LastStation.Station;
                })
                .ToList();

            if (!stations.Any())
            {
                return null;
            }

            return stations[random.Next(stations.Count)];
        }
        
        


        private Station RandomStation(TrainType trainType, Predicate<Station> predicate)
        {
            // 30% of draws also admit inactive stations that have an active neighbour.
            bool includingNeighbours = random.NextDouble() < 0.3;
            
            List<Station> stations = GameController.StationRepository.GetStations()
                .Where(s => predicate.Invoke(s))
                .Where(s => s.Active || (includingNeighbours && contractController.GameBoard.StationsTopology.Neighbours(s).Any(s1 => s1.Active)))
                .Where(s => s.Weights.ContainsKey(trainType))
                .ToList();

            // Stations without a weight for this type were filtered out above, so every lookup
            // succeeds. If every remaining weight is zero, RouletteWheel throws
            // WheelFailedException to the caller.
            double[] weights = stations.Select(s => s.Weights[trainType]).ToArray();
            if (weights.Length == 0)
            {
                return null;
            }
            return stations[RouletteWheel(weights)];
        }

        private int RouletteWheel(params double[] weights)
        {
            // This builds cumulative sums and returns the first index whose sum exceeds a uniform
            // draw in [0, total). For example, weights 0.5, 0.2, 0.2 and 0.1 give sums of 0.5,
            // 0.7, 0.9 and 1.0, and a draw of 0.75 returns 2. Zero weights add no width and are
            // never returned.
            double[] distribution = new double[weights.Length];
            double currentTotal = 0;
            
            for (int i = 0; i < weights.Length; i++)
            {
                currentTotal += weights[i];
                distribution[i] = currentTotal;
            }

            if (currentTotal == 0)
            {
                throw new WheelFailedException();
            }
            
            double pick = random.NextDouble() * distribution.Last();


            for (int i = 0; i < distribution.Length; i++)
            {
                if (pick < distribution[i])
                {
                    return i;
                }
            }

            throw new Exception("big error in code");
        }
        #endregion


    }
}
