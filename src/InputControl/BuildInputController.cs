/*
 * Handles input in build mode. Each LateUpdate raycasts the mouse against the "BuildGrid" layer
 * and sends clicks and hover to the GridCell under the cursor. The board callbacks that
 * InputController dispatches are ignored here, apart from opening the detail panel for scheduled
 * trains and station signs. LateUpdate only acts when Awake found a main camera and Enabled is
 * set; InputController toggles Enabled when it switches modes.
 */
using Game;
using Game.Board;
using Game.Board.Build;
using Game.Hud;
using Game.Railroad;
using Game.Schedule;
using UnityEngine;
using UnityEngine.EventSystems;

namespace InputControl {
    public class BuildInputController : MonoBehaviour, IBoardInputController {
        public DetailPanel DetailPanel;

        /// <summary>
        /// Set by InputController.BuildMode and cleared by RoutingMode and AutomationMode.
        /// LateUpdate does nothing while it is false.
        /// </summary>
        public bool Enabled;
        /// <summary>
        /// The cell that last got MouseEnter. It is kept so the previous cell receives MouseExit
        /// once, when the cursor moves onto a different cell.
        /// </summary>
        private GridCell highlightedCell;
        private Camera mainCamera;
        /// <summary>
        /// Set only when Awake found Camera.main. It guards LateUpdate against using a null camera.
        /// </summary>
        private bool cameraSet;

        private void Awake() {
            mainCamera = Camera.main;
            if (mainCamera == null) {
                Debug.LogWarning("main.Camera is null");
                return;
            }

            cameraSet = true;
        }

        private void LateUpdate() {
            if (!cameraSet || !Enabled) return;
            // Stops a click or hover over a panel from also reaching the grid behind it.
            if (EventSystem.current.IsPointerOverGameObject()) return;
            
            Ray ray = mainCamera.ScreenPointToRay (Input.mousePosition);
            if (Physics.Raycast(ray, out var hit, Mathf.Infinity, LayerMask.GetMask("BuildGrid"))) {
                if (hit.collider == null) return;
                
                // Clicks use GetComponent on the hit collider itself, while hover uses
                // GetComponentInParent. A collider on a child object of a cell therefore
                // highlights the cell, but a click on it finds no cell and does nothing.
                if (Input.GetMouseButtonUp(0)) {
                    var cell = hit.collider.GetComponent<GridCell>();
                    if (cell != null) {
                        cell.MouseClicked();
                        return;
                    }
                } else if (Input.GetMouseButtonUp(1)) {
                    var cell = hit.collider.GetComponent<GridCell>();
                    if (cell != null) {
                        cell.MouseRightClicked();
                        return;
                    }
                } else {
                    var cell = hit.collider.GetComponentInParent<GridCell>();
                    if (cell != null) {
                        // Enter and exit fire only when the cell changes. When the ray hits
                        // nothing on the grid layer, nothing here calls MouseExit, so the last
                        // cell stays recorded as highlighted.
                        if (highlightedCell != cell) {
                            if (highlightedCell != null) highlightedCell.MouseExit();
                            cell.MouseEnter();
                            highlightedCell = cell;
                        }
                        return;
                    }
                }
            }
        }

        public void TrainLeftClicked(BoardTrain boardTrain) { }

        public void ScheduledTrainClicked(ScheduledTrain scheduledTrain) {
            // Reaches the detail panel through GameController.Current. StationSignClicked instead
            // uses the DetailPanel field assigned on this component.
            GameController.Current.DetailPanel.ShowTrain(scheduledTrain, true);
        }

        public void TrackLeftClicked(BoardTrack boardTrack) { }

        public void SemaphoreLeftClicked(BoardSemaphore boardSemaphore) { }

        public void AutoBlockLeftClicked(BoardAutoBlock boardAutoBlock, RaycastHit hit) { }

        public void SemaphoreRightClicked(BoardSemaphore boardSemaphore) { }

        public void TrainRightClicked(BoardTrain boardTrain) { }

        public void SemaphoreMiddleClicked(BoardSemaphore boardSemaphore) { }

        public void TrackMiddleClicked(BoardTrack boardTrack) { }

        public void AutoBlockMiddleClicked(BoardAutoBlock boardAutoBlock) { }

        public void TrainMiddleClicked(BoardTrain boardTrain) { }

        public void TrackOver(BoardTrack boardTrack) { }

        public void SemaphoreOver(BoardSemaphore boardSemaphore) { }

        public void AutoBlockOver(BoardAutoBlock boardAutoBlock) { }

        public void SwitchLeftClicked(BoardSwitch boardSwitch) {}

        public void NothingLeftClicked() { }

        public void NothingRightClicked() {}

        public void SwitchRightClicked(BoardSwitch boardSwitch) {}

        public void StationSignClicked(Station station) {
            DetailPanel.ShowStation(station, true);
        }
    }
}
