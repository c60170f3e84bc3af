/*
 * Dispatches mouse and keyboard input for the board each frame. Update first checks keyboard
 * shortcuts for time speed, the debug panel and Escape. Otherwise it raycasts the mouse on the
 * "ActiveBoardElement" layer. For a button event it picks the first board component found in the
 * hit object's parents, in a fixed priority order, and hands it to the active
 * IBoardInputController. BuildMode, RoutingMode and AutomationMode choose that controller; until
 * one is called, GetActiveController falls back to the routing controller. Clicks on empty space
 * hide the detail panel, and right clicks there also clear the selection and raise a
 * "nothingRightClicked" event.
 */
using System.Linq;
using Game;
using Game.Board;
using Game.Hud;
using Game.Hud.Menu;
using Game.Railroad;
using Game.Schedule;
using Game.Time;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Experimental.UIElements;
using Track = Game.Railroad.Track;

namespace InputControl {
    public class InputController : MonoBehaviour {
        public GameController GameController;
        public GameButtons GameButtons;
        public TimeController TimeController;
        public PauseController PauseController;

        /// <summary>
        /// The three mode controllers are found with GetComponentInChildren in Awake, so they must
        /// sit in this object's hierarchy.
        /// </summary>
        private BuildInputController buildInputController;
        private RoutingInputController routingInputController;
        private AutomationInputController automationInputController;

        /// <summary>
        /// Filled in on each GetActiveController call. If RoutingMode runs before any such call, it
        /// stores null into activeController; the next lookup still falls back to the routing
        /// controller.
        /// </summary>
        private IBoardInputController routingController;
        private IBoardInputController activeController;

        private Camera mainCamera;

        public void Awake() {
            routingInputController = GetComponentInChildren<RoutingInputController>();
            buildInputController = GetComponentInChildren<BuildInputController>();
            automationInputController = GetComponentInChildren<AutomationInputController>();

            if (routingInputController == null) {
                Debug.LogWarning("No RouteInputController found - you should see this only in TEST!");
            }
            mainCamera = Camera.main;
        }

        private void Update() {
            // Without a main camera no ray can be built, so neither keys nor clicks are handled.
            if (mainCamera == null) return;
            
            Ray ray = mainCamera.ScreenPointToRay (Input.mousePosition);
            // Time shortcuts are ignored in build mode. Keys and mouse share one if/else chain, so
            // any handled key skips mouse handling for that frame. For example, pressing Space in
            // the same frame the left button is released drops that click.
            if (Input.GetKeyDown(KeyCode.Space) && GetActiveController() != buildInputController) {
                TimeController.ToggleTimeZero();
            } else if ((Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) && GetActiveController() != buildInputController) {
                TimeController.TimeNormal();
            } else if ((Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) && GetActiveController() != buildInputController) {
                TimeController.TimeFast();
            } else if ((Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) && GetActiveController() != buildInputController) {
                TimeController.TimeFaster();
            } else if (Input.GetKeyDown(KeyCode.F2)) {
                GameButtons.ShowDebugPanel();
            } else if (Input.GetKeyDown(KeyCode.Escape)) {
                // Escape first tries to close open panels. The pause menu toggles only when
                // CloseAllPanels returns false.
                if (!GameButtons.CloseAllPanels()) PauseController.TogglePauseMenu();
            } else if (Physics.Raycast(ray, out var hit, Mathf.Infinity, LayerMask.GetMask("ActiveBoardElement"))) {
                if (hit.collider == null) return;

                // Left and middle buttons act on release, but the right button acts on press.
                if (Input.GetMouseButtonUp(0)) {
                    if (IsMouseOverUI()) return;
                    // The check order decides what wins when one hit object has several board
                    // components in its parents: train, then semaphore, auto block, switch and
                    // track. If none matches, NothingLeftClicked is called.
                    var boardTrain = hit.collider.GetComponentInParent<BoardTrain>();
                    if (boardTrain != null) {
                        GetActiveController().TrainLeftClicked(boardTrain);
                        return;
                    }

                    var boardSemaphore = hit.collider.GetComponentInParent<BoardSemaphore>();
                    if (boardSemaphore != null) {
                        LogClick(MouseButton.LeftMouse, boardSemaphore.Semaphore);
                        GetActiveController().SemaphoreLeftClicked(boardSemaphore);
                        return;
                    }

                    var boardAutoBlock = hit.collider.GetComponentInParent<BoardAutoBlock>();
                    if (boardAutoBlock != null) {
                        LogClick(MouseButton.LeftMouse, boardAutoBlock.AutoBlock);
                        GetActiveController().AutoBlockLeftClicked(boardAutoBlock, hit);
                        return;
                    }

                    var boardSwitch = hit.collider.GetComponentInParent<BoardSwitch>();
                    if (boardSwitch != null) {
                        LogClick(MouseButton.LeftMouse, boardSwitch.Switch);
                        GetActiveController().SwitchLeftClicked(boardSwitch);
                        return;
                    }

                    var boardTrack = hit.collider.GetComponentInParent<BoardTrack>();
                    if (boardTrack != null) {
                        LogClick(MouseButton.LeftMouse, boardTrack.Track);
                        GetActiveController().TrackLeftClicked(boardTrack);
                        return;
                    }
                    GetActiveController().NothingLeftClicked();
                } else if (Input.GetMouseButtonDown(1)) {
                    if (IsMouseOverUI()) return;
                    // Every right click on the board layer clears the selection before dispatch.
                    // Tracks and auto blocks are not checked in this branch, so right clicking
                    // them reaches NothingRightClicked.
                    GameController.ClearSelection(true);
                    
                    var boardSemaphore = hit.collider.GetComponentInParent<BoardSemaphore>();
                    if (boardSemaphore != null) {
                        LogClick(MouseButton.RightMouse, boardSemaphore.Semaphore);
                        GetActiveController().SemaphoreRightClicked(boardSemaphore);
                        return;
                    }

                    var boardTrain = hit.collider.GetComponentInParent<BoardTrain>();
                    if (boardTrain != null) {
                        LogClick(MouseButton.RightMouse, "Train " + boardTrain.Train.Uuid);
                        GetActiveController().TrainRightClicked(boardTrain);
                        return;
                    }

                    var boardSwitch = hit.collider.GetComponentInParent<BoardSwitch>();
                    if (boardSwitch != null) {
                        LogClick(MouseButton.RightMouse, boardSwitch.Switch);
                        GetActiveController().SwitchRightClicked(boardSwitch);
                        return;
                    }

                    GetActiveController().NothingRightClicked();
                } else if (Input.GetMouseButtonUp(2)) {
                    if (IsMouseOverUI()) return;
                    
                    // Middle clicks check train, semaphore, track and auto block. If none matches,
                    // the click is dropped without any Nothing callback.
                    var boardTrain = hit.collider.GetComponentInParent<BoardTrain>();
                    if (boardTrain != null) {
                        LogClick(MouseButton.MiddleMouse, "Train " + boardTrain.Train.Uuid);
                        GetActiveController().TrainMiddleClicked(boardTrain);
                        return;
                    }

                    var boardSemaphore = hit.collider.GetComponentInParent<BoardSemaphore>();
                    if (boardSemaphore != null) {
                        LogClick(MouseButton.MiddleMouse, boardSemaphore.Semaphore);
                        GetActiveController().SemaphoreMiddleClicked(boardSemaphore);
                        return;
                    }

                    var boardTrack = hit.collider.GetComponentInParent<BoardTrack>();
                    if (boardTrack != null) {
                        LogClick(MouseButton.MiddleMouse, boardTrack.Track);
                        GetActiveController().TrackMiddleClicked(boardTrack);
                        return;
                    }

                    var boardAutoBlock = hit.collider.GetComponentInParent<BoardAutoBlock>();
                    if (boardAutoBlock != null) {
                        LogClick(MouseButton.MiddleMouse, boardAutoBlock.AutoBlock);
                        GetActiveController().AutoBlockMiddleClicked(boardAutoBlock);
                        return;
                    }
                }
            } else {
                // Reached when no shortcut key was pressed and the ray hit nothing on the board
                // layer.
                if (Input.GetMouseButtonUp(0)) {
                    if (IsMouseOverUI()) return;

                    GameController.HideDetailPanel();
                } else if (Input.GetMouseButtonDown(1)) {
                    GameController.ClearSelection(true);
                    GameController.HideDetailPanel();
                    EventManager.TriggerEvent("nothingRightClicked", null);
                }
            }
        }

        /// <summary>
        /// Node clicks are logged by the node's Name. Train clicks pass their own "Train
        /// &lt;Uuid&gt;" text to the string overload.
        /// </summary>
        private static void LogClick(MouseButton button, Node node) {
            LogClick(button, node.Name);
        }

        private static void LogClick(MouseButton button, string name) {
            Debug.Log("Click [" + button + "]: " + name);
        }

        /// <summary>
        /// The raycast in Update never looks for stations, so station sign clicks enter here. They
        /// still go to the active controller like board clicks.
        /// </summary>
        public void StationSignClicked(Station station) {
            LogClick(MouseButton.LeftMouse, "Sign " + station.Name);
            GetActiveController().StationSignClicked(station);
        }

        public void ScheduledTrainClicked(ScheduledTrain train) {
            GetActiveController().ScheduledTrainClicked(train);
        }

        /// <summary>
        /// Enabling the build controller starts its own grid raycast in LateUpdate. The other two
        /// modes clear the flag so grid input stops.
        /// </summary>
        public void BuildMode() {
            activeController = buildInputController;
            buildInputController.Enabled = true;
        }

        public void RoutingMode() {
            activeController = routingController;
            buildInputController.Enabled = false;
        }

        public void AutomationMode() {
            activeController = automationInputController;
            buildInputController.Enabled = false;
        }

        /// <summary>
        /// Reassigns routingController on every call and sets activeController to it if no mode is
        /// set yet. If no RoutingInputController was found in Awake, the result is null.
        /// </summary>
        private IBoardInputController GetActiveController() {
            routingController = routingInputController;
            return activeController ?? (activeController = routingController);
        }

        /// <summary>
        /// Because of the way the checks for clicked modules are written,
        /// a panel placed over the board (eg. 'Left panel' during building mode) blocks interactions with the board.
        /// This method checks if the mouse rests over UI element.
        /// </summary>
        public static bool IsMouseOverUI() {
            // All raycast results are checked, not only the top one. Any hit object on the "UI"
            // layer counts.
            var pointerEventData = new PointerEventData(EventSystem.current) {
                position = Input.mousePosition
            };

            var results = new System.Collections.Generic.List<RaycastResult>();
            EventSystem.current.RaycastAll(pointerEventData, results);

            var uiLayer = LayerMask.NameToLayer("UI");
            return results.Any(result => result.gameObject.layer == uiLayer);
        }
    }
}
