/*
 * Routes board clicks while automation mode is active. Clicks on tracks, auto blocks, switches and
 * on semaphores in most cases go to the routing controller first. Semaphore and switch clicks are
 * then reported to AutomationController. Train and station clicks go only to AutomationController.
 * Handlers with empty bodies ignore that input in this mode.
 */
using Game;
using Game.Board;
using Game.Railroad;
using Game.Schedule;
using UnityEngine;

namespace InputControl {
    public class AutomationInputController : MonoBehaviour, IBoardInputController {
        public RoutingInputController RoutingInputController;
        public AutomationController AutomationController;

        /// <summary>
        /// A board train is turned into its schedule. That way board trains and timetable entries
        /// reach AutomationController.TrainSelected in the same form.
        /// </summary>
        public void TrainLeftClicked(BoardTrain boardTrain) {
            AutomationController.TrainSelected(boardTrain.Train.Schedule);
        }

        public void ScheduledTrainClicked(ScheduledTrain scheduledTrain) {
            AutomationController.TrainSelected(scheduledTrain);
        }

        public void TrackLeftClicked(BoardTrack boardTrack) {
            RoutingInputController.TrackLeftClicked(boardTrack);
        }

        public void SemaphoreLeftClicked(BoardSemaphore boardSemaphore) {
            // While a semaphore is being picked, the click only selects it. The early return keeps
            // the click from also building or cancelling a route.
            if (AutomationController.SelectingSemaphore) {
                AutomationController.SemaphoreSelected(boardSemaphore.Semaphore);
                return;
            }
            // Routing runs before SemaphoreClicked, so AutomationController is told about the
            // semaphore after the routing controller has handled the same click.
            RoutingInputController.SemaphoreLeftClicked(boardSemaphore);
            AutomationController.SemaphoreClicked(boardSemaphore.Semaphore);
        }

        public void AutoBlockLeftClicked(BoardAutoBlock boardAutoBlock, RaycastHit hit) {
            RoutingInputController.AutoBlockLeftClicked(boardAutoBlock, hit);
        }

        /// <summary>
        /// Right clicks always go to routing and then to SemaphoreClicked. SelectingSemaphore is
        /// not checked here, so a right click never counts as a selection.
        /// </summary>
        public void SemaphoreRightClicked(BoardSemaphore boardSemaphore) {
            RoutingInputController.SemaphoreRightClicked(boardSemaphore);
            AutomationController.SemaphoreClicked(boardSemaphore.Semaphore);
        }

        public void TrainRightClicked(BoardTrain boardTrain) { }

        public void SemaphoreMiddleClicked(BoardSemaphore boardSemaphore) { }

        public void TrackMiddleClicked(BoardTrack boardTrack) { }

        public void AutoBlockMiddleClicked(BoardAutoBlock boardAutoBlock) { }

        public void TrainMiddleClicked(BoardTrain boardTrain) { }

        public void TrackOver(BoardTrack boardTrack) { }

        public void SemaphoreOver(BoardSemaphore boardSemaphore) { }

        public void AutoBlockOver(BoardAutoBlock boardAutoBlock) { }

        /// <summary>
        /// Switch clicks follow the same order as semaphore clicks, routing first and then the
        /// automation notice.
        /// </summary>
        public void SwitchLeftClicked(BoardSwitch boardSwitch) {
            RoutingInputController.SwitchLeftClicked(boardSwitch);
            AutomationController.SwitchClicked(boardSwitch.Switch);
        }

        public void NothingLeftClicked() { }

        public void NothingRightClicked() { }

        public void SwitchRightClicked(BoardSwitch boardSwitch) {
            RoutingInputController.SwitchRightClicked(boardSwitch);
            AutomationController.SwitchClicked(boardSwitch.Switch);
        }

        public void StationSignClicked(Station station) {
            AutomationController.StationClicked(station);
        }
    }
}
