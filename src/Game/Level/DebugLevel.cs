/*
 * Defines a sandbox level that activates the whole game board at start, has no scheduled trains,
 * runs contracts with confirmation of each one and saves no level-specific progress.
 */
using System.Collections.Generic;
using Game.Railroad;
using Game.Schedule;

namespace Game.Level {
	public class DebugLevel: LevelDefinition {
		private readonly GameController gameController;

		public DebugLevel(GameController gameController) {
			this.gameController = gameController;
		}

		public string Name => "debug";
		public bool IsEndless => true;
		public bool IsBuildingEnabled => true;
		public ScoringModel ScoringModel => ScoringModel.ECONOMY;
		public int InitialScore => 0;
		public bool ContractsEnabled => true;
		public bool ConfirmEachContract => true;
		public bool SaveLoadPossible => true;

		public List<ScheduledTrain> CreateTimetable(Dictionary<string, Station> stations) {
			return new List<ScheduledTrain>();
		}

		public void Start() {
			this.gameController.GameBoard.ActivateAll();
		}

		public LevelDefinitionState Save() {
			return new EmptyLevelDefinitionState();
		}

		/// <summary>
		/// Nothing to restore, since Save stores only an empty state.
		/// </summary>
		public void Load(LevelDefinitionState state) {
		}
	}
}
