/*
 * Builds the fixed passenger and freight timetables that levels place on their maps, each as a
 * ScheduledTrain for a caller-given reporting number and start time. Setup must run first. It
 * copies named stations out of the level's dictionary into static fields. Each factory method then
 * reads those fields while chaining station visits, transit times and the consist through a
 * ScheduledTrainBuilder, ending with Build. The state is static and shared, so a later Setup
 * replaces the stations every factory sees, and a station the map lacks reaches the builder as
 * null.
 */
using System;
using System.Collections.Generic;
using Game.Railroad;
using Game.Schedule;

namespace Game.Level
{
    /// <summary>
    /// Shared train factories for the levels; Setup fills the static stations, so each builder uses
    /// whatever Setup was last given and a missing station stays null.
    /// </summary>
    public static class TrainLibrary
    {
        /// <summary>
        /// Set only by Setup and read by the East End routes, such as EastToWest, EastToCentral and
        /// EastToIronFalls.
        /// </summary>
        private static Station eastEnd;
        /// <summary>
        /// Segment run times between stations; a train's times add up from its begin time plus
        /// these transits, e.g. a West End departure at 8:05 reaches Central at 8:08.
        /// </summary>
        private static readonly TimeSpan west2CentralDuration = new TimeSpan(0, 3, 0);
        /// <summary>
        /// Used in both directions: EastToWest passes it as the East End to Central leg and
        /// WestToEast as the Central to East End leg. Either way a train has 3 + 4 = 7 minutes of
        /// transit between West End and East End.
        /// </summary>
        private static readonly TimeSpan central2EastDuration = new TimeSpan(0, 4, 0);

        /// <summary>
        /// These are the Minestown line legs. MinestownToIronFalls chains 4 then 6 minutes and
        /// IronFallsToMinestown takes the same two in reverse order, giving 10 minutes of transit
        /// either way.
        /// </summary>
        private static readonly TimeSpan minestownToGreatDam = TimeSpan.FromMinutes(4);
        private static readonly TimeSpan greatDamToIronFalls = TimeSpan.FromMinutes(6);
        /// <summary>
        /// Used by CoachYardToIronFalls and EastToCoachYard. Combined with
        /// central2IronFallsDuration, a CoachYardToIronFalls train has 1 + 4 = 5 minutes of transit
        /// from Coach Yard to Iron Falls.
        /// </summary>
        private static readonly TimeSpan coachYard2CentralDuration = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan central2IronFallsDuration = TimeSpan.FromMinutes(4);
        /// <summary>
        /// DejviceToBubny and BubnyToDejvice use this 3-minute leg on its own, while the Dejvice
        /// and Docks freights reuse it as the first of their three transits.
        /// </summary>
        private static readonly TimeSpan dejvice2BubnyDuration = TimeSpan.FromMinutes(3);
        /// <summary>
        /// Used only as the last transit of the two freight routes between Dejvice and Docks.
        /// </summary>
        private static readonly TimeSpan portToBubnyDuration = TimeSpan.FromMinutes(2);
        
        /// <summary>
        /// Each station field stays null until Setup runs. A later Setup whose dictionary lacks
        /// that key resets it to null.
        /// </summary>
        private static Station central;
        private static Station westEnd;
        private static Station minestown;
        private static Station greatDam;
        private static Station ironFalls;
        private static Station coachYard;
        private static Station industrial;
        private static Station dejvice;
        private static Station bubny;
        private static Station port;
        /// <summary>
        /// Held as plain names for Origin and Destination calls. Because they are assigned in
        /// Setup, they are null before the first Setup call.
        /// </summary>
        private static string manchester;
        private static string liverpool;
        private static string redmouth;

        /// <summary>
        /// Looks up each station by a literal key, matched with the dictionary's own comparer, so a
        /// key spelled differently leaves that field null rather than failing. Each call overwrites
        /// all eleven station fields, while the three name strings get the same values every time.
        /// </summary>
        public static void Setup(Dictionary<string, Station> stations) {
            eastEnd = StationOrNull(stations, "East End");
            central = StationOrNull(stations, "Central");
            westEnd = StationOrNull(stations, "West End");
            minestown = StationOrNull(stations, "Minestown");
            greatDam = StationOrNull(stations, "Great Dam");
            ironFalls = StationOrNull(stations, "Iron Falls");
            coachYard = StationOrNull(stations, "Coach Yard");
            // The key for this field is the full spur name, not a short form like the field name.
            industrial = StationOrNull(stations, "Industrial spur - Mines");
            dejvice = StationOrNull(stations, "Dejvice");
            bubny = StationOrNull(stations, "Bubny");
            // The port field is filled from the Docks key.
            port = StationOrNull(stations, "Docks");
            // Origin and destination names are plain strings, not stations on the board.
            manchester = "Manchester";
            redmouth = "Redmouth";
            liverpool = "Liverpool";
        }
        
        /// <summary>
        /// Lets one Setup serve maps that hold only some of these stations, so each level can use
        /// the subset it has.
        /// </summary>
        private static Station StationOrNull(IReadOnlyDictionary<string, Station> stations, string name)
        {
            // Checking the key first makes an absent name yield null instead of the
            // KeyNotFoundException the indexer would throw. A null dictionary still throws here.
            return stations.ContainsKey(name) ? stations[name] : null;
        }

        /// <summary>
        /// Freight shuttle whose whole scheduled run is one 23-minute transit from the industrial
        /// spur to Coach Yard, carrying three cargo cars.
        /// </summary>
        public static ScheduledTrain IndustrialToCoachYard(string reportingNumber, TimeSpan beginTime) {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithStop(industrial, 1)
                .WithTransit(new TimeSpan(0, 23, 0))
                .WithStop(coachYard, 1)
                .HavingLocomotive()
                .HavingCargoCars(3)
                .Build();
        }

        /// <summary>
        /// The return freight uses an 18-minute transit instead of 23 and, like
        /// IndustrialToCoachYard, is built with direction East.
        /// </summary>
        public static ScheduledTrain CoachYardToIndustrial(string reportingNumber, TimeSpan beginTime) {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithStop(coachYard, 1)
                .WithTransit(new TimeSpan(0, 18, 0))
                .WithStop(industrial, 1)
                .HavingLocomotive()
                .HavingCargoCars(3)
                .Build();
        }

        /// <summary>
        /// Through passenger service that passes East End and West End and stops only at Central.
        /// Manchester and Liverpool go to the builder as off-board origin and destination.
        /// </summary>
        public static ScheduledTrain EastToWest(string reportingNumber, TimeSpan beginTime) {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.West)
                .Origin(manchester)
                .WithPass(eastEnd, 1)
                .WithTransit(central2EastDuration)
                .WithStop(central, 1)
                .WithTransit(west2CentralDuration)
                .WithPass(westEnd, 1)
                .Destination(liverpool)
                .HavingLocomotive()
                .HavingPassengerCars(4)
                .Build();
        }

        /// <summary>
        /// Mirror of EastToWest with direction East and the number 2 at every station where
        /// EastToWest uses 1. Origin and destination are swapped.
        /// </summary>
        public static ScheduledTrain WestToEast(string reportingNumber, TimeSpan beginTime) {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .Origin(liverpool)
                .WithPass(westEnd, 2)
                .WithTransit(west2CentralDuration)
                .WithStop(central, 2)
                .WithTransit(central2EastDuration)
                .WithPass(eastEnd, 2)
                .Destination(manchester)
                .HavingLocomotive()
                .HavingPassengerCars(4)
                .Build();
        }

        /// <summary>
        /// Local shuttle that stops at both ends, with HavingMaxSpeed(100) and a shorter consist of
        /// two passenger cars.
        /// </summary>
        public static ScheduledTrain CentralToEast(string reportingNumber, TimeSpan beginTime) {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithStop(central, 3)
                .WithTransit(central2EastDuration)
                .WithStop(eastEnd, 2)
                .HavingMaxSpeed(100)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
        }

        /// <summary>
        /// Pairs with CentralToEast: the same 4-minute leg, speed cap and consist, but the route
        /// ends with WithTerminus instead of a plain stop.
        /// </summary>
        public static ScheduledTrain EastToCentral(string reportingNumber, TimeSpan beginTime) {
            // The one-minute value on the first stop is passed as an extra stop duration; the
            // train then needs 4 minutes to Central, where it terminates on track 3, the track
            // CentralToEast leaves from, which fits the Level1 turnaround.
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.West)
                .WithStop(eastEnd, 1, TimeSpan.FromMinutes(1))
                .WithTransit(central2EastDuration)
                .WithTerminus(central, 3)
                .HavingMaxSpeed(100)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
        }

        /// <summary>
        /// Leaves Central with number 4 and runs the 3-minute leg to a plain stop at West End,
        /// capped at 100.
        /// </summary>
        public static ScheduledTrain CentralToWest(string reportingNumber, TimeSpan beginTime) {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.West)
                .WithStop(central, 4)
                .WithTransit(west2CentralDuration)
                .WithStop(westEnd, 1)
                .HavingMaxSpeed(100)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
        }

        public static ScheduledTrain WestToCentral(string reportingNumber, TimeSpan beginTime)
        {
            // Terminates on Central track 4, the track CentralToWest departs from, so a converted
            // set does not need to move.
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithStop(westEnd, 2, TimeSpan.FromMinutes(1))
                .WithTransit(west2CentralDuration)
                .WithTerminus(central, 4)
                .HavingMaxSpeed(100)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
        }

        /// <summary>
        /// Begins at Iron Falls with a one-minute value on its first stop, calls at Great Dam and
        /// terminates at Minestown. Its cap is 80, rather than the 100 of the Central shuttles.
        /// </summary>
        public static ScheduledTrain IronFallsToMinestown(string reportingNumber, TimeSpan beginTime) {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.West)
                .WithStop(ironFalls, 2, TimeSpan.FromMinutes(1))
                .WithTransit(greatDamToIronFalls)
                .WithStop(greatDam, 1)
                .WithTransit(minestownToGreatDam)
                .WithTerminus(minestown, 1)
                .HavingMaxSpeed(80)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
        }

        /// <summary>
        /// Reverse of IronFallsToMinestown. The Great Dam number differs, 2 here against 1 on the
        /// westbound run, while both ends keep the same numbers as that run.
        /// </summary>
        public static ScheduledTrain MinestownToIronFalls(string reportingNumber, TimeSpan beginTime) {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithStop(minestown, 1, TimeSpan.FromMinutes(1))
                .WithTransit(minestownToGreatDam)
                .WithStop(greatDam, 2)
                .WithTransit(greatDamToIronFalls)
                .WithTerminus(ironFalls, 2)
                .HavingMaxSpeed(80)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
        }

        /// <summary>
        /// Only the first visit is a pass. The train then stops at Central with 4 and at Iron Falls
        /// with 1, and names Redmouth as its off-board destination.
        /// </summary>
        public static ScheduledTrain CoachYardToIronFalls(string reportingNumber, TimeSpan beginTime) {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithPass(coachYard, 1)
                .WithTransit(coachYard2CentralDuration)
                .WithStop(central, 4)
                .WithTransit(central2IronFallsDuration)
                .WithStop(ironFalls, 1)
                .Destination(redmouth)
                .HavingLocomotive()
                .HavingPassengerCars(3)
                .Build();
        }

        /// <summary>
        /// Passes both end points and stops only at Central with 5, giving 4 + 1 = 5 minutes of
        /// transit from East End to Coach Yard.
        /// </summary>
        public static ScheduledTrain EastToCoachYard(string reportingNumber, TimeSpan beginTime) {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.West)
                .WithPass(eastEnd, 1)
                .WithTransit(central2EastDuration)
                .WithStop(central, 5)
                .WithTransit(coachYard2CentralDuration)
                .WithPass(coachYard, 1)
                .HavingLocomotive()
                .HavingPassengerCars(3)
                .Build();
        }

        /// <summary>
        /// The only route here with a 5-minute value on an intermediate stop. Its chained transits
        /// give 4 + 4 = 8 minutes of movement, plus whatever that value adds at Central.
        /// </summary>
        public static ScheduledTrain EastToIronFalls(string reportingNumber, TimeSpan beginTime) {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.West)
                .WithStop(eastEnd, 1)
                .WithTransit(central2EastDuration)
                .WithStop(central, 4, TimeSpan.FromMinutes(5))
                .WithTransit(central2IronFallsDuration)
                .WithStop(ironFalls, 1)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
        }

        /// <summary>
        /// Freight that passes every station it visits and names Redmouth as destination, so it has
        /// no scheduled stop at all. The only transit is the 6-minute Great Dam to Iron Falls leg.
        /// </summary>
        public static ScheduledTrain IndustrialToIronFalls(string reportingNumber, TimeSpan beginTime) {
            // Two passes with no transit between them add no scheduled time from the industrial
            // spur to Great Dam.
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithPass(industrial, 1)
                .WithPass(greatDam, 2)
                .WithTransit(greatDamToIronFalls)
                .WithPass(ironFalls, 1)
                .Destination(redmouth)
                .HavingLocomotive()
                .HavingCargoCars(4)
                .Build();
        }

        /// <summary>
        /// Like CoachYardToIronFalls, but entering from West End and stopping at Central with 6,
        /// for 3 + 4 = 7 minutes of transit to Iron Falls.
        /// </summary>
        public static ScheduledTrain WestToIronFalls(string reportingNumber, TimeSpan beginTime) {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithPass(westEnd, 2)
                .WithTransit(west2CentralDuration)
                .WithStop(central, 6)
                .WithTransit(central2IronFallsDuration)
                .WithStop(ironFalls, 1)
                .Destination(redmouth)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
        }
        
        
        // Prague scheduled trains
        
        public static ScheduledTrain DejviceToBubny(string reportingNumber, TimeSpan beginTime) {
            // HavingLocomotive is called twice, once before and once after the cars, giving a
            // locomotive at each end.
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithStop(dejvice, 2, TimeSpan.FromMinutes(1))
                .WithTransit(dejvice2BubnyDuration)
                .WithTerminus(bubny, 2)
                .HavingMaxSpeed(100)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .HavingLocomotive()
                .Build();
        }

        /// <summary>
        /// Reverse of DejviceToBubny, but it ends with a plain stop at Dejvice carrying the
        /// one-minute value. The eastbound run instead ends with WithTerminus at Bubny.
        /// </summary>
        public static ScheduledTrain BubnyToDejvice(string reportingNumber, TimeSpan beginTime) {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.West)
                .WithStop(bubny, 2)
                .WithTransit(dejvice2BubnyDuration)
                .WithStop(dejvice, 1, TimeSpan.FromMinutes(1))
                .HavingMaxSpeed(100)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .HavingLocomotive()
                .Build();
        }

        /// <summary>
        /// Freight from Dejvice to Docks with five cargo cars capped at 80. It passes both ends
        /// rather than stopping.
        /// </summary>
        public static ScheduledTrain DejviceToPort(string reportingNumber, TimeSpan beginTime) {
            // Three chained transits, 3 + 2 + 2 minutes, make a 7-minute run with no station visit
            // in between.
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithPass(dejvice, 2)
                .WithTransit(dejvice2BubnyDuration)
                .WithTransit(TimeSpan.FromMinutes(2))
                .WithTransit(portToBubnyDuration)
                .WithPass(port, 1)
                .HavingMaxSpeed(80)
                .HavingLocomotive()
                .HavingCargoCars(5)
                .Build();
        }

        /// <summary>
        /// Returns over the same 7 minutes of chained transit. It passes Dejvice with 1, where
        /// DejviceToPort passes it with 2.
        /// </summary>
        public static ScheduledTrain PortToDejvice(string reportingNumber, TimeSpan beginTime) {
            // Built with direction East like DejviceToPort, and cars come before the locomotive
            // here.
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithPass(port, 1)
                .WithTransit(dejvice2BubnyDuration)
                .WithTransit(TimeSpan.FromMinutes(2))
                .WithTransit(portToBubnyDuration)
                .WithPass(dejvice, 1)
                .HavingMaxSpeed(80)
                .HavingCargoCars(5)
                .HavingLocomotive()
                .Build();
        }
    }
}
