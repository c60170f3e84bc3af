/*
 * Gives tests a bare level: endless, unscored, with building and save/load allowed and an empty
 * timetable. Start activates the whole board and completes the AutomaticRouting and Shunting
 * research.
 */
using System.Collections.Generic;
using Game.Railroad;
using Game.Schedule;

namespace Game.Level
{
    public class UnitTestLevel : LevelDefinition
    {
        private readonly GameController gameController;
        public string Name { get; }

        /// <summary>
        /// The level name comes from the caller rather than being fixed like in the tutorials.
        /// </summary>
        public UnitTestLevel(GameController gameController, string levelName)
        {
            this.gameController = gameController;
            this.Name = levelName;
        }

        public bool IsEndless => true;
        public bool IsBuildingEnabled => true;
        public ScoringModel ScoringModel => ScoringModel.NONE;
        public bool ContractsEnabled => false;
        public bool ConfirmEachContract => false;
        public bool SaveLoadPossible => true;
        public int InitialScore => throw new System.NotImplementedException("LevelInstance not scored");

        public List<ScheduledTrain> CreateTimetable(Dictionary<string, Station> stations)
        {
            return new List<ScheduledTrain>();
        }

        public void Start()
        {
            gameController.GameBoard.ActivateAll();
            gameController.ResearchController.CompleteResearch(ResearchController.Research.AutomaticRouting);
            gameController.ResearchController.CompleteResearch(ResearchController.Research.Shunting);
        }

        /// <summary>
        /// Returns an empty state rather than throwing, so saving works with SaveLoadPossible set
        /// to true. Load accepts any state and ignores it.
        /// </summary>
        public LevelDefinitionState Save()
        {
            return new EmptyLevelDefinitionState();
        }

        public void Load(LevelDefinitionState state)
        {
        }
    }
}
