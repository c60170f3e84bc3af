/*
 * Sets up a fixed-timetable level: scoring counts down from 30, and building and contracts are
 * turned off. CreateTimetable fills TrainLibrary with the stations, then builds a set list of
 * scheduled trains at fixed morning times. Some of these trains are paired through SetConversion,
 * and a few have their last visit changed. Start turns on the whole board and shows a dialog that
 * explains the scoring. The level keeps no state of its own, so Save returns an empty state and
 * Load does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using Game.Schedule;

namespace Game.Level
{
    public class Level1 : LevelDefinition
    {
        /// <summary>
        /// Kept only so Start can reach the game board and the modal dialog.
        /// </summary>
        private readonly GameController gameController;

        public Level1(GameController gameController) {
            this.gameController = gameController;
        }

        public string Name => "level1";
        public bool IsEndless => false;
        public bool IsBuildingEnabled => false;
        public ScoringModel ScoringModel => ScoringModel.DECREASING_SCORE;
        /// <summary>
        /// The Start dialog's text also says the level starts with 30 points.
        /// </summary>
        public int InitialScore => 30;
        public bool ContractsEnabled => false;
        public bool ConfirmEachContract => false;
        public bool SaveLoadPossible => true;

        /// <summary>
        /// Setup must run first: the TrainLibrary builders read the stations it caches, and a
        /// station name missing from the dictionary leaves that station null.
        /// </summary>
        public List<ScheduledTrain> CreateTimetable(Dictionary<string, Station> stations)
        {
            TrainLibrary.Setup(stations);
            var ret = new List<ScheduledTrain>();

            var westToCentral = TrainLibrary.WestToCentral("Os1811", new TimeSpan(8, 1, 0));
            var centralToEast = TrainLibrary.CentralToEast("Os2621", new TimeSpan(8, 19, 0));
            // Links the inbound Os1811, arriving at 8:01, to the outbound Os2621, leaving at 8:19.
            // Both are still added to the list as separate entries.
            westToCentral.SetConversion(centralToEast);
            ret.Add(westToCentral);
            ret.Add(centralToEast);

            var eastToCentral = TrainLibrary.EastToCentral("Os2512", new TimeSpan(8, 2, 0));
            var centralToWest = TrainLibrary.CentralToWest("Os1771", new TimeSpan(8, 20, 0));
            // Links the mirror pair the same way: Os2512 at 8:02 converts to Os1771 at 8:20.
            eastToCentral.SetConversion(centralToWest);
            ret.Add(eastToCentral);
            ret.Add(centralToWest);

            // These through trains are not linked to any other train.
            var westToEast = TrainLibrary.WestToEast("IC178", new TimeSpan(8, 5, 0));
            ret.Add(westToEast);
            var eastToWest = TrainLibrary.EastToWest("IC175", new TimeSpan(8, 10, 0));
            ret.Add(eastToWest);

            var ironFallsMinestown = TrainLibrary.IronFallsToMinestown("Os5211", new TimeSpan(8, 2, 0));
            // Changes the builder's last stop: the time becomes 8:30 and the stop is marked
            // Terminus. Last() throws if the builder returns a train with no visits.
            ironFallsMinestown.Visits.Last().To = new TimeSpan(8, 30, 0);
            ironFallsMinestown.Visits.Last().Terminus = true;
            var minestownIronFalls = TrainLibrary.MinestownToIronFalls("Os5109", new TimeSpan(8, 3, 0));
            minestownIronFalls.Visits.Last().To = new TimeSpan(8, 30, 0);
            minestownIronFalls.Visits.Last().Terminus = true;
            // The list order differs from the order the trains are created in, because Os5109 is
            // added before Os5211.
            ret.Add(minestownIronFalls);
            ret.Add(ironFallsMinestown);

            var coachYardIronFalls = TrainLibrary.CoachYardToIronFalls("Ex115", new TimeSpan(8, 21, 0));
            ret.Add(coachYardIronFalls);
            var eastCoachYard = TrainLibrary.EastToCoachYard("Ex81", new TimeSpan(8, 5, 0));
            ret.Add(eastCoachYard);
            var westIronFalls = TrainLibrary.WestToIronFalls("Ex21", new TimeSpan(8, 15, 0));
            ret.Add(westIronFalls);

            // The same builder is used twice with different numbers and start times, so the two
            // trains run the same route 12 minutes apart (8:12 and 8:24).
            var industrialIronFalls1 = TrainLibrary.IndustrialToIronFalls("Co2281", new TimeSpan(8, 12, 0));
            ret.Add(industrialIronFalls1);
            var industrialIronFalls2 = TrainLibrary.IndustrialToIronFalls("Co2282", new TimeSpan(8, 24, 0));
            ret.Add(industrialIronFalls2);

            // Each call builds and returns a new list, so callers never share the train objects.
            return ret;
        }

        /// <summary>
        /// The board is turned on before the scoring dialog appears.
        /// </summary>
        public void Start() {
            gameController.GameBoard.ActivateAll();
            gameController.ModalDialog.ShowModalDialog("Scoring",
                "In the level, trains run along simple timetable, you route them and your" +
                " score decreases:\n\n- 1 point for every minute the train is delayed on arrival\n" +
                "- 1 point for bad platform on the departure of the train\n- 1 for real time minute you play the level\n" +
                "- 30 points for missing the station completely\n\nThe level starst with 30 points and when your score " +
                "reaches zero, it's game over. As you can see, playing as fast as possible with minimum " +
                "mistakes is the key to the best score!");
        }

        /// <summary>
        /// Returns a new empty state, because this level has no fields to save besides the
        /// controller.
        /// </summary>
        public LevelDefinitionState Save()
        {
            return new EmptyLevelDefinitionState();
        }

        /// <summary>
        /// Does nothing with the state, because Save records nothing.
        /// </summary>
        public void Load(LevelDefinitionState state)
        {
        }
    }
}
