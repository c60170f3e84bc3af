/*
 * Declares the three scoring models a level can use, including NONE.
 */
namespace Game.Level {

	public enum ScoringModel {
		DECREASING_SCORE,
		ECONOMY,
		NONE
	}
}
