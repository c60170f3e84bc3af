/*
 * Describes a level through its settings and scoring model, builds its train timetable from
 * stations keyed by string, and saves or restores its own state.
 */
using Game.Railroad;
using Game.Schedule;
using System.Collections.Generic;

namespace Game.Level 
{
	public interface LevelDefinition
	{
		string Name { get; }
		bool IsEndless { get; }
		bool IsBuildingEnabled { get; }
		ScoringModel ScoringModel { get; }
		int InitialScore { get; }
		bool ContractsEnabled { get; }
		bool ConfirmEachContract { get; }
		bool SaveLoadPossible { get; }

		List<ScheduledTrain> CreateTimetable(Dictionary<string, Station> stations);
		void Start();

		LevelDefinitionState Save();
		void Load(LevelDefinitionState state);
    }
}
