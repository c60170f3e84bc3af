/*
 * Declares the four train types: FREIGHT, IC, REG and COMMUTER.
 */
namespace Game.Contract {

	public enum TrainType {
		FREIGHT,
		IC,
		REG,
		COMMUTER
	}
}
