/*
 * Sets up a second fixed-timetable level and a holder for saved level state. Level2 uses the same
 * TrainLibrary trains as Level1, with these differences: scoring starts at 100, the Os pairs are
 * linked back toward where they came from, Ex115's second visit moves to track 6, and Start shows
 * no dialog. SavedLevelDefinition calls a level's Save when it is built. Later it passes that
 * result into a level's Load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using Game.Schedule;

namespace Game.Level
{
    public class Level2: LevelDefinition
    {
        private readonly GameController gameController;

        public Level2(GameController gameController) {
            this.gameController = gameController;
        }
        
        public string Name => "level2";
        public bool IsEndless => false;
        public bool IsBuildingEnabled => false;
        public ScoringModel ScoringModel => ScoringModel.DECREASING_SCORE;
        public int InitialScore => 100;
        public bool ContractsEnabled => false;
        public bool ConfirmEachContract => false;
        public bool SaveLoadPossible => true;

        public List<ScheduledTrain> CreateTimetable(Dictionary<string, Station> stations) {
            TrainLibrary.Setup(stations);
            var ret = new List<ScheduledTrain>();

            var westToCentral = TrainLibrary.WestToCentral("Os1811", new TimeSpan(8, 1, 0));
            var centralToWest = TrainLibrary.CentralToWest("Os1771", new TimeSpan(8, 20, 0));
            // Unlike Level1, Os1811 from the west converts to Os1771 back to the west, and Os2512
            // from the east converts to Os2621 back to the east.
            westToCentral.SetConversion(centralToWest);
            var eastToCentral = TrainLibrary.EastToCentral("Os2512", new TimeSpan(8, 2, 0));
            var centralToEast = TrainLibrary.CentralToEast("Os2621", new TimeSpan(8, 19, 0));
            eastToCentral.SetConversion(centralToEast);
            ret.Add(westToCentral);
            // Trains are added after both pairs are linked. The list order matches Level1's: the
            // outbound of the east pair comes second.
            ret.Add(centralToEast);
            ret.Add(eastToCentral);
            ret.Add(centralToWest);

            var westToEast = TrainLibrary.WestToEast("IC178", new TimeSpan(8, 5, 0));
            ret.Add(westToEast);
            var eastToWest = TrainLibrary.EastToWest("IC175", new TimeSpan(8, 10, 0));
            ret.Add(eastToWest);

            var ironFallsMinestown = TrainLibrary.IronFallsToMinestown("Os5211", new TimeSpan(8, 2, 0));
            // Changes the last stop to end at 8:30 as a Terminus. Last() throws if the train has
            // no visits.
            ironFallsMinestown.Visits.Last().To = new TimeSpan(8, 30, 0);
            ironFallsMinestown.Visits.Last().Terminus = true;
            var minestownIronFalls = TrainLibrary.MinestownToIronFalls("Os5109", new TimeSpan(8, 3, 0));
            minestownIronFalls.Visits.Last().To = new TimeSpan(8, 30, 0);
            minestownIronFalls.Visits.Last().Terminus = true;
            ret.Add(minestownIronFalls);
            ret.Add(ironFallsMinestown);

            var coachYardIronFalls = TrainLibrary.CoachYardToIronFalls("Ex115", new TimeSpan(8, 21, 0));
            // Visits[1] is the second visit, so Ex115 must have at least two visits. That visit is
            // moved to track 6.
            coachYardIronFalls.Visits[1].ChangeTrackNumber(6);
            ret.Add(coachYardIronFalls);
            
            var eastCoachYard = TrainLibrary.EastToCoachYard("Ex81", new TimeSpan(8, 5, 0));
            ret.Add(eastCoachYard);
            var westIronFalls = TrainLibrary.WestToIronFalls("Ex21", new TimeSpan(8, 15, 0));
            ret.Add(westIronFalls);

            var industrialIronFalls1 = TrainLibrary.IndustrialToIronFalls("Co2281", new TimeSpan(8, 12, 0));
            ret.Add(industrialIronFalls1);
            var industrialIronFalls2 = TrainLibrary.IndustrialToIronFalls("Co2282", new TimeSpan(8, 24, 0));
            ret.Add(industrialIronFalls2);
            return ret;
        }

        /// <summary>
        /// Only turns on the board. Unlike Level1, no scoring dialog is shown.
        /// </summary>
        public void Start() {
            gameController.GameBoard.ActivateAll();
        }

        /// <summary>
        /// Returns a new empty state, because this level has nothing to save.
        /// </summary>
        public LevelDefinitionState Save()
        {
            return new EmptyLevelDefinitionState();
        }

        public void Load(LevelDefinitionState state)
        {
        }
    }

    /// <summary>
    /// Takes a snapshot of a level's state when it is constructed. The field is readonly, so every
    /// call to Load replays the same snapshot.
    /// </summary>
    [Serializable]
    public class SavedLevelDefinition
    {
        private readonly LevelDefinitionState state;
        
        public SavedLevelDefinition(LevelDefinition definition) {
            // The snapshot is whatever the level's Save returns. For PragueLevel, that is its own
            // copy of the locomotive numbers.
            state = definition.Save();
        }
        
        /// <summary>
        /// The target level must accept this state type. For example, PragueLevel.Load casts the
        /// state, so passing it an EmptyLevelDefinitionState throws InvalidCastException.
        /// </summary>
        public void Load(LevelDefinition definition) {
            definition.Load(state);
        }
    }
}
