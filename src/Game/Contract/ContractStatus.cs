/*
 * Lists the states a contract can be in, from NEW through EXPIRED.
 */
namespace Game.Contract {

	public enum ContractStatus {
		NEW,
		TRIAL,
		REJECTED,
		ACCEPTED,
		ACTIVE,
		FULFILLED,
		EXPIRED
	}
}
