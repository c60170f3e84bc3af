/*
 * Declares the two train operation modes, Regular and Shunting.
 */
namespace Game.Train {

	public enum OperationMode {
		Regular,
		Shunting
	}
}
