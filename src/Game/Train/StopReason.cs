/*
 * Lists the seven reasons a train may stop, from TrackEnd to Train.
 */
namespace Game.Train {

	public enum StopReason {
		TrackEnd,
		AutoBlock,
		Semaphore,
		Station,
		Reversing,
		User,
		Train
	}
}
