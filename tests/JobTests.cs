/*
 * Integration tests that play levels of the Main scene by setting input state directly. Each test
 * class names a level, and the shared setup stores it in LevelConfiguration before the base setup
 * runs. Each test then calls SetupScene and yields helper coroutines that hold a key, a mouse
 * button, the pointer position or the list of UI objects under the pointer for single frames.
 * Board clicks turn a world position into screen pixels through the main orthographic camera.
 * Assertions read game state from GameController's controllers and repositories, usually after
 * Until has let frames pass until a condition holds or a frame budget runs out.
 */
using System;
using System.Collections;
using System.Linq;
using Game;
using Game.Board;
using IntegrationTests;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.TestTools;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace JobTests
{
    /// <summary>A level in the Main scene, played through the stand-in's Input and EventSystem.</summary>
    public abstract class PlayerTest : BaseIntegrationTest
    {
        /// <summary>
        /// Level name handed to LevelConfiguration. Several classes share a level (campaign,
        /// level1, level2, debug) and differ only in the test they run.
        /// </summary>
        protected abstract string Level { get; }

        [SetUp]
        public new void Setup()
        {
            // The level is assigned first so that it is already in place when base.Setup runs.
            LevelConfiguration.CurrentLevel = Level;
            base.Setup();
        }

        /// <summary>
        /// Text of the board dialog, or an empty string when no BoardDialog is found, so StartsWith
        /// checks and Until conditions never receive null. The ?. covers only the find result, not
        /// DialogText itself.
        /// </summary>
        protected static string BoardDialogText => Object.FindObjectOfType<BoardDialog>()?.DialogText.text ?? "";

        /// <summary>
        /// Looks up a HUD object by its path under the Canvas root: "ModalDialog/ContinueButton"
        /// finds Canvas/ModalDialog/ContinueButton. GameObject.Find returns null for an inactive or
        /// missing object, and GetComponent then throws.
        /// </summary>
        protected static T Hud<T>(string path) where T : Component => GameObject.Find("Canvas/" + path).GetComponent<T>();

        /// <summary>A left click on a HUD object: pressed and released over it.</summary>
        protected static IEnumerator Press(Component ui)
        {
            // The object is listed under the pointer for the press and release frames only, so the
            // click lands on it wherever the mouse position is. Clearing the list afterwards
            // leaves later board clicks with no HUD object under the pointer.
            EventSystem.current.uiObjectsUnderPointer.Add(ui.gameObject);
            yield return Mouse(0);
            EventSystem.current.uiObjectsUnderPointer.Clear();
        }

        /// <summary>
        /// Overload for a Button found by HUD path. The button's game object is what gets listed
        /// under the pointer.
        /// </summary>
        protected static IEnumerator Press(string hudPath) => Press(Hud<Button>(hudPath));

        protected static IEnumerator Key(KeyCode key)
        {
            // Holds the key down for one frame and releases it for one frame, so code polling
            // input sees both the press and the release before the coroutine ends.
            Input.SetKey(key, true);
            yield return null;
            Input.SetKey(key, false);
            yield return null;
        }

        /// <summary>A click on the board where the node is drawn.</summary>
        protected static IEnumerator Click(string node, int button = 0) => Click(GameController.NodeRepository.GetNodeByName(node), button);

        /// <summary>
        /// Clicks the world position that the node's board object reports. The string overload
        /// above first resolves a name such as "Node:Track:2:0,1-4,1" through NodeRepository.
        /// </summary>
        protected static IEnumerator Click(Game.Railroad.Node node, int button = 0) => ClickAt(node.GetBoardNode().GetPosition(), button);

        /// <summary>
        /// Aims at the centre of the train mesh's collider bounds, so the pointer is over the
        /// train's own mesh rather than only over the track beneath it.
        /// </summary>
        protected static IEnumerator Click(Game.Train.Train train, int button = 0) =>
            ClickAt(train.BoardTrain.TrainMesh.GetComponent<Collider>().bounds.center, button);

        /// <summary>
        /// Platform lookup by station name and track number. Tracks is keyed by that number
        /// (ContractsTest adds 1 to a zero-based button index to reach it), so
        /// StationTrack("Central", 4) is Central's platform 4.
        /// </summary>
        protected static Game.Railroad.Track StationTrack(string station, int number) =>
            GameController.StationRepository.GetStationByName(station).Tracks[number];

        protected static IEnumerator ClickAt(Vector3 world, int button = 0)
        {
            // The pointer moves before the button goes down, so the position is already set on the
            // press frame.
            PointAt(world);
            yield return Mouse(button);
        }

        /// <summary>Moves the pointer over a point of the board.</summary>
        protected static void PointAt(Vector3 world)
        {
            // Inverts an orthographic projection. The offset from the camera, divided by the
            // half-width (orthographicSize times aspect) or the half-height (orthographicSize),
            // spans -1..1 across the view, and (v + 1) / 2 scales it to pixels. Camera rotation
            // and the z offset are ignored. Example: 800x600 screen, aspect 4/3, size 6, x offset
            // 4: 4 / 8 = 0.5, (0.5 + 1) / 2 = 0.75, 0.75 * 800 = 600. The tests' blank-space point
            // (-10000, -10000) lands far off the screen.
            var cam = Camera.main;
            var p = world - cam.transform.position;
            Input.mousePosition = new Vector3((p.x / (cam.orthographicSize * cam.aspect) + 1) / 2 * Screen.width,
                (p.y / cam.orthographicSize + 1) / 2 * Screen.height);
        }

        private static IEnumerator Mouse(int button)
        {
            // Same press-then-release pattern as Key. Button 0 is the left button and 1 is the
            // right, as in Unity's mouse numbering.
            Input.SetMouseButton(button, true);
            yield return null;
            Input.SetMouseButton(button, false);
            yield return null;
        }

        /// <summary>Plays on until the condition holds (the caller asserts it).</summary>
        protected static IEnumerator Until(Func<bool> condition, int frames = 20000)
        {
            // Stops on the first frame the condition is true, or after the frame budget, and never
            // fails by itself. Until(() => false, n) therefore just lets n frames of play pass.
            for (var i = 0; i < frames && !condition(); i++) yield return null;
        }
    }

    public class Tutorial1Test : PlayerTest
    {
        protected override string Level => "tutorial1";

        /// <summary>Tutorial 1's steps, and routing: a click on a semaphore, then on a track.</summary>
        [UnityTest]
        public IEnumerator RouteByClicks()
        {
            SetupScene();
            // Dismisses the opening modal dialog before the tutorial steps begin.
            yield return Press("ModalDialog/ContinueButton");
            // The tests press key 3 before each long wait for trains, the clock or the dialog.
            yield return Key(KeyCode.Alpha3);
            yield return Until(() => BoardDialogText.StartsWith("To create next part"));
            StringAssert.StartsWith("To create next part", BoardDialogText);
            // Single also asserts that exactly one train exists. The reference is kept because the
            // train leaves the Trains list once it finishes.
            var train = GameController.TrainController.Trains.Single();
            // Routing takes two clicks: the semaphore click shows possible destinations and the
            // track click creates the route. The dialog is checked right after each click, because
            // Click yields past the release frame.
            yield return Click("Node:Semaphore:18:3");
            StringAssert.StartsWith("You can see one possible destination", BoardDialogText);
            yield return Click("Node:Track:2:28,3-33,3");
            StringAssert.StartsWith("Great! You created the route", BoardDialogText);
            // The run ends when no train is left. InSink then confirms that the kept train reached
            // a sink.
            yield return Until(() => !GameController.TrainController.Trains.Any());
            Assert.IsTrue(train.InSink);
            StringAssert.StartsWith("Create route from Central platform #2", BoardDialogText);
        }
    }

    public class Tutorial2Test : PlayerTest
    {
        protected override string Level => "tutorial2";

        /// <summary>Tutorial 2's steps: a route chained through autoblocks by one click each; a right click on blank space ends routing.</summary>
        [UnityTest]
        public IEnumerator ChainedRoute()
        {
            SetupScene();
            // One frame passes so the board dialog holds its first text before the EndsWith check.
            yield return null;
            StringAssert.EndsWith("Click this semaphore to start routing!", BoardDialogText);
            yield return Click("Node:Semaphore:52:4");
            // Routing goes semaphore, autoblock, track, autoblock, track. Each autoblock click
            // ends one part of the route and starts the next.
            yield return Click("Node:AutoBlock:40:4");
            StringAssert.EndsWith("Extend the route by clicking this track!", BoardDialogText);
            yield return Click("Node:Track:2:30,4-34,4");
            yield return Click("Node:AutoBlock:21:4");
            yield return Click("Node:Track:2:8,5-15,5");
            StringAssert.StartsWith("Good! You have created a long route", BoardDialogText);
            // A right click far outside the board hits no node, and that ends routing.
            yield return ClickAt(new Vector3(-10000, -10000), 1);
            StringAssert.StartsWith("To start routing again", BoardDialogText);
        }
    }

    public class Level1Test : PlayerTest
    {
        protected override string Level => "level1";

        /// <summary>Level 1's scoring dialog holds the clock; trains enter one by one and keep their station times.</summary>
        [UnityTest]
        public IEnumerator TrainsRunToTheTimetable()
        {
            SetupScene();
            Assert.AreEqual("Scoring", GameController.ModalDialog.TitleText.text);
            var time = GameController.TimeController.CurrentTime;
            // Fifty frames pass with the scoring dialog open, and the clock must not move during
            // them.
            yield return Until(() => false, 50);
            Assert.AreEqual(time, GameController.TimeController.CurrentTime);
            yield return Press("ModalDialog/ContinueButton");
            yield return Key(KeyCode.Alpha3);
            yield return Until(() => GameController.TrainController.Trains.Any());
            var train = GameController.TrainController.Trains.Single();
            // The first train to enter is Os1811, on West End platform 2.
            Assert.AreEqual("Os1811", train.Schedule.ReportingNumber);
            Assert.AreEqual(StationTrack("West End", 2), train.Head);
            yield return Click("Node:Semaphore:4:4");
            yield return Click(StationTrack("Central", 4));
            // The train leaves its platform only after the semaphore-to-Central route exists.
            // Because the clock must then be at least 8:02:00, an early departure fails.
            yield return Until(() => train.Head != StationTrack("West End", 2));
            Assert.GreaterOrEqual(GameController.TimeController.CurrentTime, new TimeSpan(8, 2, 0));
            // Arrival is checked as head on Central 4 with speed zero together, so a train only
            // passing over the platform does not satisfy the wait.
            yield return Until(() => train.Head == StationTrack("Central", 4) && train.CurrentSpeed == 0);
            Assert.AreEqual(StationTrack("Central", 4), train.Head);
        }
    }

    public class Level2Test : PlayerTest
    {
        protected override string Level => "level2";

        /// <summary>Level 2 starts with no dialog, the board active, and its first trains entering on time.</summary>
        [UnityTest]
        public IEnumerator TrainsEnterOnTime()
        {
            SetupScene();
            Assert.IsFalse(GameController.ModalDialog.IsEnabled());
            yield return Key(KeyCode.Alpha3);
            // By 8:03:30 exactly these four trains are on the board. AreEquivalent ignores order
            // but not count or duplicates.
            yield return Until(() => GameController.TimeController.CurrentTime >= new TimeSpan(8, 3, 30));
            CollectionAssert.AreEquivalent(new[] { "Os1811", "Os2512", "Os5109", "Os5211" },
                GameController.TrainController.Trains.Select(t => t.Schedule.ReportingNumber));
        }
    }

    public class CampaignTest : PlayerTest
    {
        protected override string Level => "campaign";

        /// <summary>
        /// The campaign holds the clock until the player lets the first train in (station sign, then the
        /// waiting train's detail and a platform); routed by clicks, the contracted train pays at its terminus.
        /// </summary>
        [UnityTest]
        public IEnumerator FirstTrainPays()
        {
            SetupScene();
            // One frame passes for the scene to settle, then money and time are captured before
            // any player action.
            yield return null;
            var money = GameController.LevelController.Wallet.MoneyAmount;
            var time = GameController.TimeController.CurrentTime;
            // Pressing the Dejvice station sign fills both the station detail and the waiting
            // train's detail in the same panel.
            yield return Press(GameController.StationRepository.GetStationByName("Dejvice").StationSign);
            var detail = GameController.DetailPanel;
            Assert.AreEqual("Station Dejvice", detail.StationDetail.StationName.text);
            Assert.AreEqual("Com1000", detail.TrainDetail.TrainName.text);
            StringAssert.Contains("Waiting", detail.TrainDetail.State.text);
            // The clock has not moved while only the panel was opened.
            Assert.AreEqual(time, GameController.TimeController.CurrentTime);
            // Track2 in the train detail's selector lets the waiting train in on platform 2, which
            // the Head check confirms.
            yield return Press("DetailPanel/TrainDetail/TrainEnterGroup/TrackSelector/Track2");
            var train = GameController.TrainController.Trains.Single();
            Assert.AreEqual(StationTrack("Dejvice", 2), train.Head);
            yield return Click("Node:Semaphore:4:2");
            // Once the train is in and routing has begun, the clock has moved past the captured
            // time.
            Assert.Greater(GameController.TimeController.CurrentTime, time);
            yield return Click("Node:Track:2:6,3-12,3");
            yield return Click(StationTrack("Bubny", 2));
            yield return Key(KeyCode.Alpha3);
            // The test waits for any change in the wallet, then requires exactly +2000, so a wrong
            // payment fails the assertion rather than timing out.
            yield return Until(() => GameController.LevelController.Wallet.MoneyAmount != money);
            Assert.AreEqual(money + 2000, GameController.LevelController.Wallet.MoneyAmount);
            Assert.AreEqual(StationTrack("Bubny", 2), train.Head);
            // Within 5000 frames the single train on Bubny 2 must carry a reporting number other
            // than Com1000, namely Com1010. Single also requires exactly one train on that
            // platform.
            yield return Until(() => StationTrack("Bubny", 2).Trains.Single().Schedule.ReportingNumber != "Com1000", 5000);
            Assert.AreEqual("Com1010", StationTrack("Bubny", 2).Trains.Single().Schedule.ReportingNumber);
        }
    }

    public class PragueTest : PlayerTest
    {
        protected override string Level => "prague";

        /// <summary>Prague's free locomotives: a click shows the train detail and the level's hint, a right click
        /// on blank space hides the hint; the detail's button turns the locomotive.</summary>
        [UnityTest]
        public IEnumerator FreeLocomotive()
        {
            SetupScene();
            yield return null;
            // Free locomotives are picked out by the "Loco" prefix of their reporting number, and
            // the level has three of them.
            var locos = GameController.TrainController.Trains.Where(t => t.Schedule.ReportingNumber.StartsWith("Loco")).ToList();
            Assert.AreEqual(3, locos.Count);
            yield return Click(locos[0]);
            Assert.AreEqual("Loco 1", GameController.DetailPanel.TrainDetail.TrainName.text);
            StringAssert.StartsWith("This is a free locomotive", BoardDialogText);
            var direction = locos[0].Direction;
            yield return Press(GameController.DetailPanel.TrainDetail.ChangeDirection);
            // The direction change is waited for over up to 500 frames, because the press alone
            // may not apply it on that frame.
            yield return Until(() => locos[0].Direction != direction, 500);
            Assert.AreNotEqual(direction, locos[0].Direction);
            // A right click on blank space clears the hint. The dialog text is then empty, or no
            // dialog is found at all.
            yield return ClickAt(new Vector3(-10000, -10000), 1);
            Assert.AreEqual("", BoardDialogText);
        }
    }

    public class DebugLevelTest : PlayerTest
    {
        protected override string Level => "debug";

        /// <summary>Each toolbar button opens its mode or panel, and closes it again; Esc closes panels, then pauses.</summary>
        [UnityTest]
        public IEnumerator ToolbarButtons()
        {
            SetupScene();
            yield return null;
            var buttons = GameController.GameButtons;
            yield return Press("GameButtons/BuildButton");
            Assert.AreEqual(GameController.GameMode.Building, GameController.CurrentGameMode);
            Assert.IsTrue(buttons.BuildButtonsPanel.gameObject.activeInHierarchy);
            yield return Press("GameButtons/BuyButton");
            Assert.AreEqual(GameController.GameMode.Buying, GameController.CurrentGameMode);
            Assert.IsTrue(buttons.BuyButtonsPanel.gameObject.activeInHierarchy);
            // A second press of BuyButton turns buying off and falls back to Routing mode.
            yield return Press("GameButtons/BuyButton");
            Assert.AreEqual(GameController.GameMode.Routing, GameController.CurrentGameMode);
            var panels = new Component[] { buttons.ResearchPanel, buttons.ContractsPanel, buttons.AutomationPanel };
            foreach (var panel in panels)
            {
                // Button names follow panel names: ResearchPanel goes to ResearchButton,
                // ContractsPanel to ContractsButton, AutomationPanel to AutomationButton. The
                // panel name serves as the assertion message.
                yield return Press("GameButtons/" + panel.name.Replace("Panel", "Button"));
                Assert.IsTrue(panel.gameObject.activeSelf, panel.name);
            }
            // After the loop the contracts panel is closed again, because opening a later panel
            // closed it.
            Assert.IsFalse(buttons.ContractsPanel.gameObject.activeSelf);
            // The first Escape closes the open automation panel without pausing. Only the second
            // Escape opens the pause controller.
            yield return Key(KeyCode.Escape);
            Assert.IsFalse(buttons.AutomationPanel.gameObject.activeSelf);
            Assert.IsFalse(GameController.InputController.PauseController.gameObject.activeSelf);
            yield return Key(KeyCode.Escape);
            Assert.IsTrue(GameController.InputController.PauseController.gameObject.activeSelf);
        }

        /// <summary>No tool splits or removes a track that a train stands on: the cell is refused, and play goes on.</summary>
        [UnityTest]
        public IEnumerator NoBuildUnderTrain()
        {
            SetupScene();
            // F2 gives access to the debug panel, whose buttons the tests press by path under
            // DebugPanel.
            yield return Key(KeyCode.F2);
            // With a large balance, money cannot be the reason any tool is refused below.
            yield return Press("DebugPanel/MegaMoneyButton");
            var track = GameController.NodeRepository.GetNodeByName("Node:Track:2:0,1-4,1");
            // The level's trains come only from random contracts, so one is put there as a middle
            // click does in a debug build, unless a contract train already stands there.
            if (track.AllocationState == Game.Railroad.Node.State.Free) GameController.TrainController.SpawnDebugTrain((Game.Railroad.Track) track);
            // The wait covers a contract train or a debug train reaching the track.
            yield return Until(() => track.AllocationState == Game.Railroad.Node.State.Occupied);
            var money = GameController.LevelController.Wallet.MoneyAmount;
            // Grid cell (1, 1) is the cell every tool is tried on. Cell (0, 0) is clicked after
            // each attempt.
            var cell = GameController.GameGrid.GetGridCell(1, 1).transform.position;
            yield return Press("GameButtons/BuildButton");
            foreach (var tool in new[] { "BuildTrackButton", "BuildManualSemaphoreButton", "BuldozeButton" })
            {
                yield return Press("GameButtons/SecondaryButtonsPanel/BuildButtonsPanel/" + tool);
                yield return ClickAt(cell);
                // The refusal marker must be shown for each tool. The tool name serves as the
                // failure message.
                Assert.IsTrue(GameController.GameGrid.CantBuildCell.activeSelf, tool);
                yield return ClickAt(GameController.GameGrid.GetGridCell(0, 0).transform.position);
                // A right click on the cell follows each attempt, before the next tool is
                // selected.
                yield return ClickAt(cell, 1);
            }
            // No money was spent on any attempt.
            Assert.AreEqual(money, GameController.LevelController.Wallet.MoneyAmount);
            // The repository still holds the very same node under its name, so the track was
            // neither split nor replaced.
            Assert.AreSame(track, GameController.NodeRepository.GetNodeByName(track.Name));
            yield return Press("GameButtons/BuildButton");
            // The game plays 100 more frames after build mode is left. The Unity test runner fails
            // the test if an error is logged during them.
            yield return Until(() => false, 100);
        }
    }

    public class MusicAndReportingTest : PlayerTest
    {
        protected override string Level => "level2";

        /// <summary>With more than two trains moving the music picks its track and fades its parts in; the debug panel moves its level.</summary>
        [UnityTest]
        public IEnumerator MusicFollowsTraffic()
        {
            SetupScene();
            // Single asserts that the level offers exactly one music track.
            var music = GameController.MusicController.AvailableTracks.Single();
            yield return Key(KeyCode.Alpha3);
            yield return Until(() => GameController.TrainController.Trains.Any());
            yield return Click("Node:Semaphore:4:4");
            yield return Click(StationTrack("Central", 4));
            // Music level rises above zero once trains are routed and moving, within 2000 frames.
            yield return Until(() => music.Level > 0, 2000);
            Assert.IsTrue(music.LhQuiet.Source.isPlaying);
            // The quiet part starts playing nearly silent and must rise above 0.1 volume within
            // 200 frames. This is the fade-in.
            Assert.Less(music.LhQuiet.Source.volume, 0.1f);
            yield return Until(() => music.LhQuiet.Source.volume > 0.1f, 200);
            Assert.Greater(music.LhQuiet.Source.volume, 0.1f);
            var level = music.Level;
            yield return Key(KeyCode.F2);
            // Each debug button moves the music level by exactly one, and the decrease returns it
            // to the captured value.
            yield return Press("DebugPanel/MusicIncreaseButton");
            Assert.AreEqual(level + 1, music.Level);
            yield return Press("DebugPanel/MusicDecreaseButton");
            Assert.AreEqual(level, music.Level);
        }

        /// <summary>The scene configures user reporting, so the frame-rate monitor has a client to report to.</summary>
        [UnityTest]
        public IEnumerator UserReportingIsConfigured()
        {
            SetupScene();
            yield return null;
            // A client exists once the scene is set up, with no further frames needed beyond one.
            Assert.NotNull(Unity.Cloud.UserReporting.Plugin.UnityUserReporting.CurrentClient);
        }
    }

    public class CampaignContractsTest : PlayerTest
    {
        protected override string Level => "campaign";

        /// <summary>The campaign asks the player about each contract: after its steps (skipped from the debug panel) a new offer stays NEW.</summary>
        [UnityTest]
        public IEnumerator OffersWaitForThePlayer()
        {
            SetupScene();
            yield return null;
            var contracts = GameController.ContractController;
            // The campaign starts with auto-accept off.
            Assert.IsFalse(contracts.AutoAccept);
            yield return Key(KeyCode.F2);
            yield return Press("DebugPanel/SkipCampaignButton");
            yield return Key(KeyCode.Alpha3);
            Game.Contract.Contract offer = null;
            // The lambda assigns the first contract numbered above 101 to offer as a side effect.
            // Until stops on that frame, so offer stays set.
            yield return Until(() => (offer = contracts.Contracts.FirstOrDefault(c => c.ContractNumber > 101)) != null);
            // After 100 more frames the offer must still be NEW, so nothing accepted it without
            // the player.
            yield return Until(() => false, 100);
            Assert.AreEqual(Game.Contract.ContractStatus.NEW, offer.Status);
        }
    }

    public class CampaignResearchTest : PlayerTest
    {
        protected override string Level => "campaign";

        /// <summary>
        /// Research picked in its panel completes (debug panel, F2) and takes effect: the trains panel opens,
        /// and buy mode upgrades a track to the researched speed.
        /// </summary>
        [UnityTest]
        public IEnumerator ResearchTakesEffect()
        {
            SetupScene();
            yield return null;
            var research = GameController.GameButtons.ResearchPanel;
            // In each category the first item in hierarchy order is picked, made current, then
            // completed from the debug panel.
            foreach (var category in new[] { research.NotificationResearch, research.TrackSpeedResearch })
            {
                yield return Press("GameButtons/ResearchButton");
                var item = category.GetComponentsInChildren<Game.Hud.Menu.ResearchPanelItem>()[0];
                yield return Press(item);
                // Pressing the item makes its research the current one, checked by reference.
                Assert.AreSame(item.Item, GameController.ResearchController.CurrentResearch);
                yield return Key(KeyCode.F2);
                yield return Press("DebugPanel/ResearchButton");
                Assert.IsTrue(item.Item.IsFinished());
            }
            yield return Press("GameButtons/TrainsButton");
            Assert.IsTrue(GameController.GameButtons.TrainsPanel.gameObject.activeSelf);
            var track = StationTrack("Dejvice", 1);
            // The platform starts at 40 km/h. The upgrade click in buy mode raises it to 70.
            Assert.AreEqual(40, track.MaxSpeedKmph);
            yield return Press("GameButtons/BuyButton");
            yield return Press("GameButtons/SecondaryButtonsPanel/BuyButtonsPanel/BuyTrackUpgradeButton");
            yield return Click(track);
            Assert.AreEqual(70, track.MaxSpeedKmph);
            // A press on another track's price label: the pointer over the label hovers its track.
            var labelled = StationTrack("Dejvice", 2);
            // The press goes to the label only, yet the hovered track is upgraded, so the label
            // must route the pointer to its track.
            yield return Press(((BoardTrack) labelled.GetBoardNode()).Price);
            Assert.AreEqual(70, labelled.MaxSpeedKmph);
        }
    }

    public class SaveLoadGameTest : PlayerTest
    {
        protected override string Level => "level1";

        /// <summary>The pause menu saves the game to a file, and loads it back into a new session.</summary>
        [UnityTest]
        public IEnumerator PauseMenuSaveAndLoad()
        {
            SetupScene();
            yield return Press("ModalDialog/ContinueButton");
            yield return Key(KeyCode.Alpha3);
            // The test waits for more than one train, so the snapshot covers several trains.
            yield return Until(() => GameController.TrainController.Trains.Count() > 1);
            yield return Click("Node:Semaphore:4:4");
            yield return Click(StationTrack("Central", 4));
            // After 8:02:30 the routed train is on its way when the game is saved.
            yield return Until(() => GameController.TimeController.CurrentTime > new TimeSpan(8, 2, 30));
            yield return Key(KeyCode.Escape);
            // Escape opens the pause menu, and its SaveButton writes the game.
            yield return Press("PauseMenu/SaveButton");
            var time = GameController.TimeController.CurrentTime;
            // Snapshot such as "Os1811@<head node name>,..." joined by commas. Comparing strings
            // checks the list order as well as each train's head.
            var trains = string.Join(",", GameController.TrainController.Trains.Select(t => t.Schedule.ReportingNumber + "@" + t.Head.Name));
            // LoadScene completes on the next frame, so one frame passes before SetupScene runs on
            // the fresh session.
            SceneManager.LoadScene("Main");
            yield return null;
            SetupScene();
            // The fresh session's clock differs from the saved one, so the later equality proves
            // that loading restored it.
            Assert.AreNotEqual(time, GameController.TimeController.CurrentTime);
            yield return Key(KeyCode.Escape);
            yield return Press("PauseMenu/LoadButton");
            // One frame passes for the load to apply before time and trains are compared.
            yield return null;
            Assert.AreEqual(time, GameController.TimeController.CurrentTime);
            Assert.AreEqual(trains, string.Join(",", GameController.TrainController.Trains.Select(t => t.Schedule.ReportingNumber + "@" + t.Head.Name)));
            // The pause menu is closed after loading.
            Assert.IsFalse(GameController.InputController.PauseController.gameObject.activeSelf);
            yield return Key(KeyCode.Alpha3);
            // The restored route still takes a train onto Central 4 once play resumes.
            yield return Until(() => StationTrack("Central", 4).Trains.Any());
            Assert.IsTrue(StationTrack("Central", 4).Trains.Any());
        }
    }

    public class ContractsTest : PlayerTest
    {
        protected override string Level => "debug";

        /// <summary>The contracts panel: auto-accept off, an offer shown, its trial run from the contract detail.</summary>
        [UnityTest]
        public IEnumerator RunOfferedContract()
        {
            SetupScene();
            var contracts = GameController.ContractController;
            yield return Press("GameButtons/ContractsButton");
            // The toggle is pressed once, and auto-accept must end up off, so offers stay NEW for
            // the player.
            yield return Press(GameController.ContractsPanel.AutoAcceptContracts);
            Assert.IsFalse(contracts.AutoAccept);
            yield return Key(KeyCode.Alpha3);
            Game.Contract.Contract offer = null;
            // An offer the player can run: a new train (not a reused one) and a free platform at its origin.
            yield return Until(() => (offer = contracts.Contracts.FirstOrDefault(c => c.Status == Game.Contract.ContractStatus.NEW &&
                c.ReuseMode != Game.Contract.ReuseMode.REUSE_EXIT &&
                c.Origin.Station.Tracks.Values.Any(t => t.Active && t.AllocationState == Game.Railroad.Node.State.Free))) != null);
            // One frame passes so the contracts panel lists the new offer before its items are
            // searched.
            yield return null;
            // Items are matched by title "#" plus the number, e.g. contract 105 has "#105". Single
            // fails on zero or several matches.
            var item = GameController.ContractsPanel.Content.GetComponentsInChildren<Game.Hud.Menu.ContractsPanelItem>().Single(i => i.Title.text == "#" + offer.ContractNumber);
            yield return Press(item);
            var detail = GameController.DetailPanel.ContractDetail;
            Assert.AreEqual("Contract #" + offer.ContractNumber, detail.ContractName.text);
            // The first platform button that is shown and clickable stands for a free, active
            // platform.
            var track = detail.TrackSelector.TrackButtons.First(b => b.gameObject.activeSelf && b.interactable);
            yield return Press(track);
            // Choosing a platform starts the contract's trial run, and its train is found by its
            // schedule's contract.
            Assert.AreEqual(Game.Contract.ContractStatus.TRIAL, offer.Status);
            var train = GameController.TrainController.Trains.Single(t => t.Schedule.Contract == offer);
            // The button list is zero-based and platforms are numbered from 1, so button 0 maps to
            // Tracks[1].
            Assert.AreEqual(offer.Origin.Station.Tracks[detail.TrackSelector.TrackButtons.IndexOf(track) + 1], train.Head);
        }
    }

    public class CampaignBuyingTest : PlayerTest
    {
        protected override string Level => "campaign";

        /// <summary>
        /// The campaign's buy mode offers Bubny 1, Holesovice 1 and the auto block between the two stations at the
        /// prices on their labels; bought by a label or a click, they are active and take a route. Liben, beyond
        /// Holesovice, is refused outside the bought stations' neighbours, then for the station count until the
        /// control room is researched; the auto block is refused while the wallet cannot pay for it, which its label
        /// tells while the pointer is on its line.
        /// </summary>
        [UnityTest]
        public IEnumerator BuyPlatformsAndAutoBlock()
        {
            SetupScene();
            yield return null;
            var wallet = GameController.LevelController.Wallet;
            var bubny1 = StationTrack("Bubny", 1).BoardTrack;
            var holesovice1 = StationTrack("Holesovice", 1).BoardTrack;
            var liben1 = StationTrack("Liben", 1).BoardTrack;
            // The cast to AutoBlock reaches its board object, whose mesh, label and info panel the
            // test uses.
            var autoBlock = ((Game.Railroad.AutoBlock)GameController.NodeRepository.GetNodeByName("Node:AutoBlock:25:3")).BoardAutoBlock;
            yield return Press("GameButtons/BuyButton");
            yield return Press("GameButtons/SecondaryButtonsPanel/BuyButtonsPanel/BuyPlatformButton");
            // In buy-platform mode all three purchasable items show their labels.
            Assert.IsTrue(bubny1.Price.gameObject.activeSelf && holesovice1.Price.gameObject.activeSelf && autoBlock.InfoPanel.activeSelf);
            Assert.AreEqual(new[] { "$1500", "$1500", "$8000" }, new[] { bubny1.Price.Text.text, holesovice1.Price.Text.text, autoBlock.InfoPanelText.text });
            // Liben is refused while neither neighbouring station is bought.
            yield return Click(liben1.Track);
            Assert.IsFalse(liben1.Track.Active);
            yield return Press(bubny1.Price);
            Assert.IsTrue(bubny1.Track.Active);
            // The wallet starts at 10000: 10000 - 1500 = 8500 after Bubny 1, then 8500 - 1500 =
            // 7000 after Holesovice 1.
            Assert.AreEqual(10000 - 1500, wallet.MoneyAmount);
            yield return Click(holesovice1.Track);
            Assert.IsTrue(holesovice1.Track.Active);
            Assert.AreEqual(8500 - 1500, wallet.MoneyAmount);
            yield return Press(liben1.Price);
            // Liben is now a neighbour, but the station count needs research first, which the
            // label tells.
            Assert.AreEqual("Not researched", liben1.Price.Text.text);
            // Hovering the auto block's mesh swaps its label to the funds message while the
            // pointer is on it. Pointing far away restores the price.
            PointAt(autoBlock.AutoBlockMesh.GetComponent<Collider>().bounds.center);
            yield return null;
            Assert.AreEqual("Insufficient funds", autoBlock.InfoPanelText.text);
            PointAt(new Vector3(-10000, -10000));
            yield return null;
            Assert.AreEqual("$8000", autoBlock.InfoPanelText.text);
            // The press on the label is refused with 7000 available against an 8000 price, so
            // nothing is bought.
            yield return Press(autoBlock.InfoPanelText);
            Assert.AreEqual("Insufficient funds", autoBlock.InfoPanelText.text);
            Assert.IsFalse(liben1.Track.Active || autoBlock.AutoBlock.Active);
            Assert.AreEqual(7000, wallet.MoneyAmount);
            yield return Press("GameButtons/ResearchButton");
            // The first station research item raises the station limit once the debug panel
            // completes it.
            yield return Press(GameController.GameButtons.ResearchPanel.StationResearch.GetComponentsInChildren<Game.Hud.Menu.ResearchPanelItem>()[0]);
            yield return Key(KeyCode.F2);
            yield return Press("DebugPanel/ResearchButton");
            // MoneyButton brings the wallet to 17000 (7000 + 10000), as the arithmetic below
            // assumes.
            yield return Press("DebugPanel/MoneyButton");
            yield return Press("GameButtons/BuyButton");
            yield return Press(autoBlock.InfoPanelText);
            yield return Press(liben1.Price);
            Assert.IsTrue(autoBlock.AutoBlock.Active && liben1.Track.Active);
            // 17000 - 8000 for the auto block - 2000 for Liben 1 = 7000.
            Assert.AreEqual(17000 - 8000 - 2000, wallet.MoneyAmount);
            // The second BuyButton press leaves buy mode, so the following clicks route.
            yield return Press("GameButtons/BuyButton");
            yield return Click("Node:Semaphore:28:3");
            yield return Click(autoBlock.AutoBlock);
            yield return Click(bubny1.Track);
            // The route from the semaphore through the bought auto block ends on Bubny 1, whose
            // platform becomes Allocated.
            Assert.AreEqual(Game.Railroad.Node.State.Allocated, bubny1.Track.AllocationState);
        }
    }
}
