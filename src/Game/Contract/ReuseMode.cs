/*
 * Declares the six reuse modes available in the contract namespace.
 */
namespace Game.Contract {

	public enum ReuseMode {
		ARRIVE_EXIT,
		ARRIVE_KEEP,
		REUSE_EXIT,
		SPAWN_EXIT,
		SPAWN_DISAPPEAR,
		ARRIVE_DISAPPEAR
	}
}
