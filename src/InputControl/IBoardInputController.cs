/*
 * Receives board input as one callback per kind of object and mouse button: left, right and middle
 * clicks, hovering, clicks on empty space, and clicks on a scheduled train or a station sign.
 */
using Game.Board;
using Game.Railroad;
using Game.Schedule;
using UnityEngine;

namespace InputControl {
	public interface IBoardInputController {

		void TrainLeftClicked(BoardTrain boardTrain);

		void ScheduledTrainClicked(ScheduledTrain scheduledTrain);

		void TrackLeftClicked(BoardTrack boardTrack);

		void SemaphoreLeftClicked(BoardSemaphore boardSemaphore);

		/// <summary>
		/// Only the auto block left click also passes the RaycastHit, so an implementer can read
		/// where the ray struck.
		/// </summary>
		void AutoBlockLeftClicked(BoardAutoBlock boardAutoBlock, RaycastHit hit);

		void SemaphoreRightClicked(BoardSemaphore boardSemaphore);
		void TrainRightClicked(BoardTrain boardTrain);

		void SemaphoreMiddleClicked(BoardSemaphore boardSemaphore);
		void TrackMiddleClicked(BoardTrack boardTrack);
		void AutoBlockMiddleClicked(BoardAutoBlock boardAutoBlock);
		void TrainMiddleClicked(BoardTrain boardTrain);

		void TrackOver(BoardTrack boardTrack);
		void SemaphoreOver(BoardSemaphore boardSemaphore);
		void AutoBlockOver(BoardAutoBlock boardAutoBlock);

		void SwitchLeftClicked(BoardSwitch boardSwitch);
		/// <summary>
		/// Called when a left click hits no board object.
		/// </summary>
		void NothingLeftClicked();
		void NothingRightClicked();

		void SwitchRightClicked(BoardSwitch boardSwitch);

		void StationSignClicked(Station station);
	}
}
