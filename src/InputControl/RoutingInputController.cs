/*
 * Turns clicks on board elements into game actions. Left clicks open details, select connections,
 * build routes or move switches. Right clicks undo allocations or routes, move switches backward,
 * or reverse trains. Middle clicks are reserved for debugging helpers. After handling a click on a
 * track, semaphore or auto block, it broadcasts nodeClicked or nodeRightClicked through
 * EventManager so other listeners can react. Hover and empty-space clicks are accepted but do
 * nothing.
 */
using Game.Board;
using Game.Hud;
using UnityEngine;
using Game;
using Game.Railroad;

namespace InputControl
{
    public class RoutingInputController : MonoBehaviour, IBoardInputController
    {
        public GameController GameController;
        public RoutingController RoutingController;
        public ManualRoutingController ManualRoutingController;
        public TrainController TrainController;
        public DetailPanel DetailPanel;
        public ScrollText ScrollTextPrefab;

        public void TrainLeftClicked(BoardTrain boardTrain)
        {
            DetailPanel.ShowTrain(boardTrain.Train, true);
        }

        public void ScheduledTrainClicked(Game.Schedule.ScheduledTrain scheduledTrain)
        {
            DetailPanel.ShowTrain(scheduledTrain, true);
        }

        /// <summary>
        /// Selects the track as a connection before announcing the click.
        /// </summary>
        public void TrackLeftClicked(BoardTrack boardTrack)
        {
            GameController.ConnectionSelected(boardTrack.Track);
            EventManager.TriggerEvent("nodeClicked", boardTrack.Track);
        }

        /// <summary>
        /// Manual semaphores are allocated directly. Other semaphores feed the route builder,
        /// except one already in the Selected state, which is left unchanged. The nodeClicked event
        /// fires in every case.
        /// </summary>
        public void SemaphoreLeftClicked(BoardSemaphore boardSemaphore)
        {
            switch (boardSemaphore.Semaphore.Type)
            {
                case Semaphore.SemaphoreType.Manual:
                    ManualRoutingController.AllocateSemaphore(boardSemaphore.Semaphore);
                    break;
                default:
                    switch (boardSemaphore.State)
                    {
                        case VisualState.Selected:
                            break;
                        case VisualState.PossibleRouteDestination:
                            RoutingController.NodeSelectedForRoute(boardSemaphore.Semaphore);
                            break;
                        default:
                            RoutingController.NodeSelectedForRoute(boardSemaphore.Semaphore);
                            break;
                    }

                    break;
            }

            EventManager.TriggerEvent("nodeClicked", boardSemaphore.Semaphore);
        }

        /// <summary>
        /// The raycast hit shows whether the click landed on a train marker inside the auto block.
        /// If that marker holds a train, only the train details open, and no selection or event
        /// follows.
        /// </summary>
        public void AutoBlockLeftClicked(BoardAutoBlock boardAutoBlock, RaycastHit hit)
        {
            BoardAutoBlockTrainInfo boardAutoBlockTrainInfo = hit.collider.GetComponentInParent<BoardAutoBlockTrainInfo>();
            if (boardAutoBlockTrainInfo != null && boardAutoBlockTrainInfo.TrainObject != null)
            {
                DetailPanel.ShowTrain(boardAutoBlockTrainInfo.TrainObject, true);
                return;
            }
            GameController.ConnectionSelected(boardAutoBlock.AutoBlock);
            EventManager.TriggerEvent("nodeClicked", boardAutoBlock.AutoBlock);
        }

        /// <summary>
        /// Undoes what a left click does: a manual semaphore is deallocated, and any other
        /// semaphore has the path starting from it deleted.
        /// </summary>
        public void SemaphoreRightClicked(BoardSemaphore boardSemaphore)
        {
            switch (boardSemaphore.Semaphore.Type)
            {
                case Semaphore.SemaphoreType.Manual:
                    ManualRoutingController.DeallocateSemaphore(boardSemaphore.Semaphore);
                    break;
                default:
                    RoutingController.DeletePathFromSemaphore(boardSemaphore.Semaphore);
                    break;
            }

            EventManager.TriggerEvent("nodeRightClicked", boardSemaphore.Semaphore);
        }

        public void TrainRightClicked(BoardTrain boardTrain)
        {
            boardTrain.Train.ChangeDirection();
        }

        public void SemaphoreMiddleClicked(BoardSemaphore boardSemaphore)
        {
        }

        /// <summary>
        /// Spawns a test train on the clicked track, only in debug builds.
        /// </summary>
        public void TrackMiddleClicked(BoardTrack boardTrack)
        {
            if (Debug.isDebugBuild)
                TrainController.SpawnDebugTrain(boardTrack.Track);
        }

        public void AutoBlockMiddleClicked(BoardAutoBlock boardAutoBlock)
        {
        }

        public void TrainMiddleClicked(BoardTrain boardTrain)
        {
            boardTrain.Train.ChangeDirectionDebug();
        }

        public void TrackOver(BoardTrack boardTrack)
        {
        }

        public void SemaphoreOver(BoardSemaphore boardSemaphore)
        {
        }

        public void AutoBlockOver(BoardAutoBlock boardAutoBlock)
        {
        }

        /// <summary>
        /// A false return means the switch could not change, which is shown as a floating "Locked"
        /// label at the switch. Semaphore allocation is refreshed whether or not the switch moved.
        /// </summary>
        public void SwitchLeftClicked(BoardSwitch boardSwitch)
        {
            if (!boardSwitch.Switch.ChangeConnectionForward())
            {
                ScrollText.ShowText(ScrollTextPrefab, "Locked", boardSwitch.ScaledPoint);
            }

            ManualRoutingController.RefreshSemaphoreAllocation();
        }

        public void NothingLeftClicked()
        {
        }

        public void NothingRightClicked()
        {
        }

        /// <summary>
        /// Same as a left click but moves the connection backward. The floating label is taken from
        /// the pool and placed by hand here instead of through ScrollText.ShowText.
        /// </summary>
        public void SwitchRightClicked(BoardSwitch boardSwitch)
        {
            if (!boardSwitch.Switch.ChangeConnectionBackward())
            {
                var text = ScrollTextPrefab.GetPooledInstance<ScrollText>();
                text.SetText("Locked");
                text.transform.localPosition = boardSwitch.ScaledPoint;

            }

            ManualRoutingController.RefreshSemaphoreAllocation();
        }

        /// <summary>
        /// Uses the detail panel of GameController.Current rather than this object's DetailPanel
        /// field.
        /// </summary>
        public void StationSignClicked(Station station)
        {
            GameController.Current.DetailPanel.ShowStation(station, true);
        }
    }
}
