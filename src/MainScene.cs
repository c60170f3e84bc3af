/*
 * Builds the objects of the "Main" scene and hands the result to the engine when SceneManager asks
 * for that scene. Build runs its steps in a fixed order: controllers, board and grid, camera,
 * input, HUD, then Wire, and each step reads the private fields that earlier steps filled. Links
 * whose target is made by a later step are either set in Wire or queued in onHudBuilt and run once
 * the HUD exists. Prefabs hang under one inactive holder, and every scene root stays inactive
 * until all wiring is done. A small extension class turns the automation item's dropdown
 * callbacks, which pass an int, into calls that pass the dropdown itself.
 */
using System.Collections.Generic;
using Game;
using Game.Automation;
using Game.Board;
using Game.Board.Build;
using Game.Contract;
using Game.Hud;
using Game.Hud.Menu;
using Game.Hud.StationDetail;
using Game.Music;
using Game.Railroad;
using Game.Schedule;
using Game.Score;
using Game.Time;
using InputControl;
using TMPro;
using UIElements;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The game's scene "Main", built in code as the Unity scene held it: the scene objects with their
/// components and wiring, and the prefabs the code instantiates, kept under an inactive root. Only what
/// the code looks up, binds or instantiates; art is blank.
/// Every root object is created inactive and activated at the end, in creation order, so each Awake
/// sees its fields set and runs after the Awakes it relies on (EventManager, GameController and
/// ResearchController first, the HUD last).
/// </summary>
public sealed class MainScene
{
    /// <summary>
    /// The key under which Register stores the builder; the name given to SceneManager.LoadScene
    /// has to match it.
    /// </summary>
    public const string SceneName = "Main";

    /// <summary>
    /// Registers the builder of "Main" with the engine; the program and the tests call it before
    /// SceneManager.LoadScene("Main").
    /// </summary>
    public static void Register()
    {
        // The lambda constructs a new MainScene on every call, so the fields below only ever hold
        // objects from the build in progress.
        SceneManager.RegisterScene(SceneName, () => new MainScene().Build());
    }

    /// <summary>
    /// Root appends to this list in call order and Build walks it once at the very end. Moving a
    /// Root call earlier or later therefore changes where its object falls in the activation order.
    /// </summary>
    private readonly List<GameObject> roots = new List<GameObject>();
    /// <summary>
    /// Layer indices are resolved from the project's layer names once per build: uiLayer goes on
    /// every UI object, boardLayer on clickable board pieces and gridLayer on grid cells. Raycasts
    /// and cameras can then tell these groups apart.
    /// </summary>
    private readonly int uiLayer = LayerMask.NameToLayer("UI");
    private readonly int boardLayer = LayerMask.NameToLayer("ActiveBoardElement");
    private readonly int gridLayer = LayerMask.NameToLayer("BuildGrid");

    /// <summary>
    /// Holder for every prefab, created first in Build because Prefab and UiPrefab parent under it.
    /// Its children stay active themselves, but under this inactive holder none of their components
    /// reach Awake.
    /// </summary>
    private Transform prefabs;

    /// <summary>Wiring that points at HUD objects made after the object that holds the field.</summary>
    private readonly List<System.Action> onHudBuilt = new List<System.Action>();

    /// <summary>
    /// Filled by the Build steps and read by later steps and by Wire. A field read before the step
    /// that sets it is still null, which is why the call order in Build matters.
    /// </summary>
    private GameController gameController;
    private Colors colors;
    private ResearchController researchController;
    private TimeController timeController;
    private Timetable timetable;
    private Interlocking interlocking;
    private RoutingController routingController;
    private ManualRoutingController manualRoutingController;
    private TrainController trainController;
    private LevelController levelController;
    private BuyController buyController;
    private ContractController contractController;
    private AutomationController automationController;
    private AnalyticsController analyticsController;
    private MusicController musicController;
    private CameraController cameraController;
    private DecreasingScore decreasingScore;
    private CryptoCurrencyWallet wallet;
    private GameBoard gameBoard;
    private GameBoardBuilder gameBoardBuilder;
    private GameGrid gameGrid;
    private BoardCamera boardCamera;
    private PhysicsRaycaster physicsRaycaster;
    private InputController inputController;
    private PauseController pauseController;
    private GameButtons gameButtons;
    private DetailPanel detailPanel;
    private ContractsPanel contractsPanel;
    private ModalDialog modalDialog;
    private ScoreInfo scoreInfo;
    private TimetableInfo timetableInfo;

    /// <summary>
    /// Set in BuildBoard and read by BuildInput and Wire, which both run later.
    /// </summary>
    private ScrollText scrollTextPrefab;
    /// <summary>
    /// Set at the start of BuildHud, before any DestinationsList call reads it.
    /// </summary>
    private GameObject destinationPrefab;

    private void Build()
    {
        // The holder is not added to roots, so the final loop never activates it and the prefabs
        // under it stay dormant.
        prefabs = new GameObject("Prefabs").transform;
        prefabs.gameObject.SetActive(false);

        // Controllers come first so that every later step can store references to them.
        BuildControllers();
        BuildBoard();
        BuildCamera();
        BuildInput();
        // Builds the HUD after input, because BuildInput queues work in onHudBuilt that needs
        // detailPanel.
        BuildHud();
        // Wire runs last because it links controllers to objects from every earlier step,
        // including HUD pieces such as gameButtons, modalDialog and scoreInfo.
        Wire();

        // Nothing is active until this loop, so every component's fields are already assigned when
        // its Awake runs.
        foreach (var root in roots)
        {
            root.SetActive(true);
        }
    }

    // ---------------------------------------------------------------- controllers

    private void BuildControllers()
    {
        // The first Root call, so EventManager is the first root the loop activates.
        Root("EventManager").AddComponent<EventManager>();

        // GameController and Colors share one object, and the colors are filled in before anything
        // else is built.
        var game = Root("GameController");
        gameController = game.AddComponent<GameController>();
        colors = game.AddComponent<Colors>();
        SetColors(colors);

        researchController = Root("ResearchController").AddComponent<ResearchController>();
        timeController = Root("TimeController").AddComponent<TimeController>();
        timetable = Root("Timetable").AddComponent<Timetable>();
        interlocking = Root("Interlocking").AddComponent<Interlocking>();
        routingController = Root("RoutingController").AddComponent<RoutingController>();
        manualRoutingController = Root("ManualRoutingController").AddComponent<ManualRoutingController>();
        trainController = Root("TrainController").AddComponent<TrainController>();
        levelController = Root("LevelController").AddComponent<LevelController>();
        buyController = Root("BuyController").AddComponent<BuyController>();
        contractController = Root("ContractController").AddComponent<ContractController>();
        automationController = Root("AutomationController").AddComponent<AutomationController>();
        analyticsController = Root("AnalyticsController").AddComponent<AnalyticsController>();
        musicController = Root("MusicController").AddComponent<MusicController>();
        cameraController = Root("CameraController").AddComponent<CameraController>();
        decreasingScore = Root("DecreasingScore").AddComponent<DecreasingScore>();
        wallet = Root("CryptoCurrencyWallet").AddComponent<CryptoCurrencyWallet>();

        // Both components share one root and become active together.
        var userReporting = Root("UserReporting");
        userReporting.AddComponent<UserReportingConfigureOnly>();
        userReporting.AddComponent<FramerateMonitor>();
    }

    /// <summary>A music track with its four parts; each part's source loops a blank (silent) clip.</summary>
    private static MusicTrack BlankMusicTrack(GameObject parent)
    {
        // Static, because it needs only the parent and the static Child helper. Wire passes the
        // music controller's object, so the track hangs under that controller.
        var track = Child("MusicTrack", parent).AddComponent<MusicTrack>();
        track.TrackName = "Blank";
        // Local function that captures track, so each part is parented under the track's own
        // object.
        TrackPart Part(string name)
        {
            var part = Child(name, track.gameObject).AddComponent<TrackPart>();
            part.TrackPartName = name;
            part.Source = part.gameObject.AddComponent<AudioSource>();
            // Length 44100 * 60 = 2,646,000 samples per channel at 44100 Hz, which is 60 seconds
            // of stereo audio with no data written into it. With loop set, each part plays without
            // end.
            part.Source.clip = AudioClip.Create(name, 44100 * 60, 2, 44100, false);
            part.Source.loop = true;
            return part;
        }
        // The four parts are made in the same way and differ only in name and in the field they
        // fill.
        track.LhQuiet = Part("LhQuiet");
        track.LhFull = Part("LhFull");
        track.RhQuiet = Part("RhQuiet");
        track.RhFull = Part("RhFull");
        return track;
    }

    /// <summary>
    /// Every colour uses the three-argument Color constructor, so alpha is 1 throughout.
    /// Translucency appears only in the grid colours below.
    /// </summary>
    private static void SetColors(Colors c)
    {
        c.DefaultColor = Color.white;
        c.PossibleColor = new Color(1f, 0.9f, 0.3f);
        c.HighlightedColor = new Color(0.3f, 0.9f, 1f);
        c.OccupiedColor = new Color(0.9f, 0.2f, 0.2f);
        c.AllocatedColor = new Color(0.3f, 0.8f, 0.3f);
        c.ShuntingColor = new Color(0.3f, 0.4f, 1f);
        c.SemaphoreSelectedColor = new Color(1f, 0.6f, 0.1f);
        c.NonActiveColor = new Color(0.4f, 0.4f, 0.4f);
        c.PossibleBuildColor = new Color(0.6f, 1f, 0.6f);
        c.LocomotiveColor = new Color(0.7f, 0.1f, 0.1f);
        c.PassangerCarColor = new Color(0.2f, 0.5f, 0.9f);
        c.CargoCarColor = new Color(0.6f, 0.4f, 0.2f);
        c.Speed0Color = new Color(0.6f, 0.6f, 0.6f);
        c.Speed1Color = new Color(0.9f, 0.9f, 0.5f);
        c.Speed2Color = new Color(0.9f, 0.7f, 0.3f);
        c.Speed3Color = new Color(0.9f, 0.4f, 0.2f);
        c.TrainToBeEnteringColor = new Color(0.7f, 0.7f, 0.7f);
        c.TrainWaitingToEnterColor = new Color(0.9f, 0.2f, 0.2f);
        c.TrainAbsentColor = new Color(0.5f, 0.5f, 0.5f);
        c.TrainPresentColor = new Color(0.3f, 0.8f, 0.3f);
        c.TrainDepartingSoonColor = new Color(1f, 0.8f, 0.2f);
        c.PanelSelectedColor = new Color(0.8f, 0.9f, 1f);
        c.PanelCompletedColor = new Color(0.8f, 1f, 0.8f);
        c.PanelDisabledColor = new Color(0.7f, 0.7f, 0.7f);
    }

    // ---------------------------------------------------------------- board and grid

    private void BuildBoard()
    {
        // The board and its builder share one object; Wire points the builder at the board.
        var board = Root("Game Board");
        gameBoard = board.AddComponent<GameBoard>();
        gameBoardBuilder = board.AddComponent<GameBoardBuilder>();

        var grid = Root("Game Grid");
        // Behind the board's elements, so they take the pointer first.
        grid.transform.position = new Vector3(0f, 0f, 1f);
        // The camera sits at z = -100, so the board's elements, at z = 0, are 100 units away and
        // the grid is 101.
        gameGrid = grid.AddComponent<GameGrid>();
        var gridColors = grid.AddComponent<GridColors>();
        // Empty cells get alpha 0 and stay invisible; the other grid states get alpha between 0.1
        // and 0.5, so the board shows through them.
        gridColors.EmptyColor = new Color(1f, 1f, 1f, 0f);
        gridColors.TrackColor = new Color(1f, 1f, 1f, 0.1f);
        gridColors.ContentColor = new Color(0.3f, 0.3f, 0.3f, 0.5f);
        gridColors.SemaphoreColor = new Color(0.2f, 0.4f, 1f, 0.3f);
        gridColors.HighlightColor = new Color(0f, 1f, 0f, 0.4f);
        gridColors.PossibleBuildColor = new Color(1f, 0.8f, 0f, 0.4f);
        gridColors.SelectedColor = new Color(0f, 0.6f, 1f, 0.5f);
        // Assigned while the grid root is still inactive, so GameGrid's Awake already sees its
        // colours.
        gameGrid.GridColors = gridColors;

        // Sized 96 by 96 like a grid cell and kept inactive; the grid only receives the object
        // here.
        var cantBuild = Child("CantBuildCell", grid);
        cantBuild.AddComponent<SpriteRenderer>().size = new Vector2(96f, 96f);
        cantBuild.SetActive(false);
        gameGrid.CantBuildCell = cantBuild;

        // Made here rather than in BuildHud because BuildInput, which runs before the HUD, hands
        // it to the routing input.
        scrollTextPrefab = ScrollTextPrefab();
        // One track prefab serves both the board and the grid.
        var trackPrefab = BoardTrackPrefab();
        gameBoard.TrackPrefab = trackPrefab;
        gameBoard.SemaphorePrefab = SemaphorePrefab();
        gameBoard.AutoBlockPrefab = AutoBlockPrefab();
        gameBoard.SwitchPrefab = SwitchPrefab();
        gameBoard.StationSignPrefab = StationSignPrefab();
        gameBoard.longTrackCircuitPrefab = LongTrackCircuitPrefab();
        gameGrid.BoardTrackPrefab = trackPrefab;
        gameGrid.GridCellPrefab = GridCellPrefab();
    }

    /// <summary>
    /// Board pieces are made only as prefabs here; the scene itself holds none of them.
    /// </summary>
    private BoardTrack BoardTrackPrefab()
    {
        var root = Prefab("BoardTrack");
        var boardTrack = root.AddComponent<BoardTrack>();
        boardTrack.TrackMesh = Child("TrackMesh", root).AddComponent<TrackMesh>();
        boardTrack.PlatformText = Child("PlatformText", root).AddComponent<TextMeshPro>();
        var price = UiChild("Price", root);
        price.AddComponent<Image>();
        // The price tag is a UI child of a non-UI prefab, and its click is routed to the
        // BoardTrack on the same prefab root.
        price.AddComponent<Button>().onClick.AddListener(boardTrack.TrackLabelClicked);
        boardTrack.Price = price.AddComponent<TitlePanel>();
        boardTrack.Price.Text = Label("Text", price);
        return boardTrack;
    }

    private BoardSemaphore SemaphorePrefab()
    {
        var root = Prefab("BoardSemaphore");
        root.layer = boardLayer;
        // RequireComponent adds the SpriteRenderer and the BoxCollider the semaphore reads. The box
        // stands out of the board towards the camera, so a click over a semaphore reaches it before
        // the ends of its tracks.
        var semaphore = root.AddComponent<BoardSemaphore>();
        // 48 by 48 in both sprite and collider; the collider's depth of 8 is what the comment
        // above describes.
        root.GetComponent<SpriteRenderer>().size = new Vector2(48f, 48f);
        root.GetComponent<BoxCollider>().size = new Vector3(48f, 48f, 8f);
        // The glow is a child at half the semaphore's size, 24 by 24.
        var glow = Child("Glow", root).AddComponent<SpriteRenderer>();
        glow.size = new Vector2(24f, 24f);
        semaphore.Glow = glow;
        return semaphore;
    }

    private BoardAutoBlock AutoBlockPrefab()
    {
        var root = Prefab("BoardAutoBlock");
        var autoBlock = root.AddComponent<BoardAutoBlock>();
        // Here the collider and boardLayer sit on the mesh child, not on the root, so raycasts hit
        // the child object.
        var mesh = Child("AutoBlockMesh", root);
        mesh.layer = boardLayer;
        mesh.AddComponent<BoxCollider>();
        autoBlock.AutoBlockMesh = mesh.AddComponent<AutoBlockMesh>();
        autoBlock.DirectionArrow1 = Child("DirectionArrow1", root).AddComponent<SpriteRenderer>();
        autoBlock.DirectionArrow2 = Child("DirectionArrow2", root).AddComponent<SpriteRenderer>();
        var info = UiChild("InfoPanel", root);
        info.AddComponent<Image>();
        // A click on the info panel reaches LabelClicked on this prefab's own BoardAutoBlock.
        info.AddComponent<Button>().onClick.AddListener(autoBlock.LabelClicked);
        autoBlock.InfoPanel = info;
        autoBlock.InfoPanelText = Label("Text", info);
        return autoBlock;
    }

    private BoardSwitch SwitchPrefab()
    {
        var root = Prefab("BoardSwitch");
        root.layer = boardLayer;
        var boardSwitch = root.AddComponent<BoardSwitch>();
        // Same 48 by 48 by 8 collider as the semaphore, on the root, which is set to boardLayer.
        root.AddComponent<BoxCollider>().size = new Vector3(48f, 48f, 8f);
        var tracks = Child("Tracks", root);
        tracks.AddComponent<MeshFilter>();
        tracks.AddComponent<MeshRenderer>();
        // The switch receives only the Transform of the Tracks child, which carries an empty
        // MeshFilter and MeshRenderer.
        boardSwitch.Tracks = tracks.transform;
        return boardSwitch;
    }

    private StationSign StationSignPrefab()
    {
        // A UI prefab, so the Image, Button and Blinker all sit on one RectTransform object. The
        // Image goes into the field as it is named.
        var root = UiPrefab("StationSign");
        var sign = root.AddComponent<StationSign>();
        sign.SpriteRenderer = root.AddComponent<Image>();
        root.AddComponent<Button>().onClick.AddListener(sign.StationSignClicked);
        sign.Blinker = root.AddComponent<Blinker>();
        sign.Text = Label("Text", root);
        return sign;
    }

    private LongTrackCircuit LongTrackCircuitPrefab()
    {
        var root = Prefab("LongTrackCircuit");
        var circuit = root.AddComponent<LongTrackCircuit>();
        circuit.SpriteRenderer = root.AddComponent<SpriteRenderer>();
        // An array of length one.
        circuit.Sprites = new Sprite[1];
        return circuit;
    }

    private ScrollText ScrollTextPrefab()
    {
        var root = Prefab("ScrollText");
        // The Text child carries the TextMeshPro, the animation handler and the Animator, so the
        // clip-end event runs on the same object as ScrollTextAnimation.
        var scrollText = root.AddComponent<ScrollText>();
        var text = Child("Text", root);
        scrollText.Text = text.AddComponent<TextMeshPro>();
        text.AddComponent<ScrollTextAnimation>();
        // The clips lift the text; the event at their end calls ScrollTextAnimation.Clear.
        scrollText.Animator = text.AddComponent<Animator>();
        // Both clips end in the same "Clear" event; the second gets 2f where the first gets 1f.
        scrollText.Animator.AddClip("ScrollTextUp", 1f, "Clear");
        scrollText.Animator.AddClip("ScrollTextUpSlower", 2f, "Clear");
        return scrollText;
    }

    /// <summary>
    /// Built from Wire rather than BuildBoard; it only needs the prefab holder, which Build made
    /// first.
    /// </summary>
    private BoardDialog BoardDialogPrefab()
    {
        var root = Prefab("BoardDialog");
        var dialog = root.AddComponent<BoardDialog>();
        dialog.SpriteRenderer = root.AddComponent<SpriteRenderer>();
        dialog.DialogText = Child("Text", root).AddComponent<TextMeshPro>();
        return dialog;
    }

    private GridCell GridCellPrefab()
    {
        var root = Prefab("GridCell");
        // Cells use their own gridLayer, separate from boardLayer.
        root.layer = gridLayer;
        var cell = root.AddComponent<GridCell>();
        // 96 by 96 with a depth of 1, matching the sprites below and the CantBuildCell size.
        root.AddComponent<BoxCollider>().size = new Vector3(96f, 96f, 1f);
        cell.Background = root.AddComponent<SpriteRenderer>();
        cell.Background.size = new Vector2(96f, 96f);
        cell.Border = Child("Border", root).AddComponent<SpriteRenderer>();
        cell.Border.size = new Vector2(96f, 96f);
        cell.Price = Child("Price", root).AddComponent<TextMeshPro>();
        // The price text starts disabled.
        cell.Price.enabled = false;
        return cell;
    }

    /// <summary>
    /// Built from Wire and handed to TrainController there.
    /// </summary>
    private BoardTrain BoardTrainPrefab()
    {
        var root = Prefab("BoardTrain");
        var train = root.AddComponent<BoardTrain>();
        var mesh = Child("TrainMesh", root);
        // Only the mesh child goes on boardLayer; the train's root stays on the default layer.
        mesh.layer = boardLayer;
        train.TrainMesh = mesh.AddComponent<TrainMesh>();
        train.TrainText = Child("TrainText", root).AddComponent<TextMeshPro>();
        train.LightHolder = Child("LightHolder", root).transform;
        return train;
    }

    // ---------------------------------------------------------------- camera and input

    private void BuildCamera()
    {
        var go = Root("Main Camera");
        // The tag is what Camera.main searches for.
        go.tag = "MainCamera";
        // Placed at z = -100 on the far side of the board from the grid at z = 1, facing +z by
        // default, so board pieces lie nearer the camera than the grid.
        go.transform.position = new Vector3(0f, 0f, -100f);
        go.AddComponent<Camera>().orthographic = true;
        // The PhysicsRaycaster lets the EventSystem raycast the BoxColliders on board pieces and
        // grid cells.
        physicsRaycaster = go.AddComponent<PhysicsRaycaster>();
        boardCamera = go.AddComponent<BoardCamera>();
        boardCamera.moveSpeedMinZoom = 1000f;
        boardCamera.moveSpeedMaxZoom = 2000f;

        // A root of its own, made after the camera and activated after it.
        Root("EventSystem").AddComponent<EventSystem>();
    }

    /// <summary>
    /// Needs the controllers from BuildControllers and scrollTextPrefab from BuildBoard, so it must
    /// run after both.
    /// </summary>
    private void BuildInput()
    {
        var go = Root("InputController");
        inputController = go.AddComponent<InputController>();
        // The three sub-controllers are children of the input root and become active together with
        // it.
        var routing = Child("RoutingInputController", go).AddComponent<RoutingInputController>();
        var build = Child("BuildInputController", go).AddComponent<BuildInputController>();
        var automation = Child("AutomationInputController", go).AddComponent<AutomationInputController>();

        routing.GameController = gameController;
        routing.RoutingController = routingController;
        routing.ManualRoutingController = manualRoutingController;
        routing.TrainController = trainController;
        routing.ScrollTextPrefab = scrollTextPrefab;
        // The automation input reaches the routing input directly, through the component made two
        // lines above.
        automation.RoutingInputController = routing;
        automation.AutomationController = automationController;
        // DetailPanel is made with the HUD.
        onHudBuilt.Add(() =>
        {
            routing.DetailPanel = detailPanel;
            build.DetailPanel = detailPanel;
        });
    }

    // ---------------------------------------------------------------- HUD

    private void BuildHud()
    {
        // ui is true, so the canvas root is created with a RectTransform.
        var canvas = Root("Canvas", true);
        canvas.layer = uiLayer;
        canvas.AddComponent<Canvas>();

        // Made first, because every DestinationsList call below reads destinationPrefab.
        destinationPrefab = DestinationPrefab();

        // The detail panel comes first: the menus and lists point at it.
        detailPanel = BuildDetailPanel(canvas);
        // Built after the detail panel, because its contracts and trains panels take detailPanel.
        gameButtons = BuildGameButtons(canvas);
        modalDialog = BuildModalDialog(canvas);
        scoreInfo = BuildScore(canvas);
        // The timetable info is a bare text holder: one component and one label.
        timetableInfo = Ui<TimetableInfo>("TimetableInfo", canvas);
        timetableInfo.Text = Label("Text", timetableInfo);
        BuildTimeInfo(canvas);
        pauseController = BuildPauseMenu(canvas);

        // Runs the queued links in the order they were added, the one from BuildInput first and
        // then the one from BuildTrainDetail. By now both detailPanel and gameButtons are set.
        onHudBuilt.ForEach(action => action());
    }

    private GameButtons BuildGameButtons(GameObject canvas)
    {
        var buttons = Ui<GameButtons>("GameButtons", canvas);
        // Each toolbar button calls a handler on the same GameButtons component it is stored on.
        buttons.BuildButton = Button("BuildButton", buttons, buttons.BuildClicked);
        buttons.BuyButton = Button("BuyButton", buttons, buttons.BuyClicked);
        buttons.ResearchButton = Button("ResearchButton", buttons, buttons.ResearchClicked);
        buttons.ContractsButton = Button("ContractsButton", buttons, buttons.ContractsClicked);
        buttons.TrainsButton = Button("TrainsButton", buttons, buttons.TrainsClicked);
        // Only research (NotificationTrains) enables it, through the "ResearchComplete" event.
        buttons.TrainsButton.interactable = false;
        // The automation button is not kept in a field, so its only link is its click handler.
        Button("AutomationButton", buttons, buttons.ToggleAutomation);

        var secondary = UiChild("SecondaryButtonsPanel", buttons);
        buttons.SecondaryButtonsPanel = secondary;

        // BuildButtons and the CanvasGroup stored as BuildButtonsPanel sit on one object, so the
        // toolbar handles the group and the button logic through the same child.
        var buildPanel = UiChild("BuildButtonsPanel", secondary);
        buttons.BuildButtonsPanel = buildPanel.AddComponent<CanvasGroup>();
        var build = buildPanel.AddComponent<BuildButtons>();
        build.BuildTrackButton = Button("BuildTrackButton", build, build.BuildTrack);
        build.BuildManualSemaphoreButton = Button("BuildManualSemaphoreButton", build, build.BuildManualSemaphore);
        build.BuildAutoSemaphoreButton = Button("BuildAutoSemaphoreButton", build, build.BuildAutoSemaphore);
        build.BuildShuntingSemaphoreButton = Button("BuildShuntingSemaphoreButton", build, build.BuildShuntingSemaphore);
        build.BuldozeButton = Button("BuldozeButton", build, build.Buldoze);
        build.GameGrid = gameGrid;
        build.ResearchController = researchController;
        build.Colors = colors;
        buttons.BuildButtons = build;

        // Built like the build panel, with a CanvasGroup and a BuyButtons component on one object.
        var buyPanel = UiChild("BuyButtonsPanel", secondary);
        buttons.BuyButtonsPanel = buyPanel.AddComponent<CanvasGroup>();
        var buy = buyPanel.AddComponent<BuyButtons>();
        buy.BuyPlatformButton = Button("BuyPlatformButton", buy, buy.BuyPlatform);
        buy.BuyTrackUpgradeButton = Button("BuyTrackUpgradeButton", buy, buy.BuyConnectionUpgrade);
        buy.Colors = colors;
        buy.BuyController = buyController;
        buttons.BuyButtons = buy;

        // The panels are parented to the canvas, not to the toolbar, yet each gets a close button
        // bound to this GameButtons.
        buttons.ResearchPanel = BuildResearchPanel(canvas, buttons);
        // The chained assignment also fills the contractsPanel field, which Wire later gives to
        // GameController.
        buttons.ContractsPanel = contractsPanel = BuildContractsPanel(canvas, buttons);
        buttons.TrainsPanel = BuildTrainsPanel(canvas, buttons);
        buttons.AutomationPanel = BuildAutomationPanel(canvas, buttons);
        buttons.DebugPanel = BuildDebugPanel(canvas, buttons);

        buttons.GameController = gameController;
        buttons.LevelController = levelController;
        buttons.Colors = colors;
        buttons.ResearchController = researchController;
        return buttons;
    }

    /// <summary>A menu panel, hidden until its toolbar button opens it, with a close button.</summary>
    private T Panel<T>(string name, GameObject canvas, GameButtons buttons) where T : Component
    {
        // Takes its holder from Ui, so every panel is a UI child carrying its component T.
        var panel = Ui<T>(name, canvas);
        // Turned off on its own object, so it stays hidden when the canvas root is activated and
        // its Awake waits until it is first opened.
        panel.gameObject.SetActive(false);
        Button("CloseButton", panel, buttons.CloseAll);
        return panel;
    }

    private ResearchPanel BuildResearchPanel(GameObject canvas, GameButtons buttons)
    {
        var panel = Panel<ResearchPanel>("ResearchPanel", canvas, buttons);
        panel.ResearchController = researchController;
        // The item prefab and TransitionArrow are built under the prefab holder, not inside the
        // panel.
        panel.ResearchPanelItemPrefab = ResearchPanelItemPrefab();
        panel.TransitionArrow = UiPrefab("TransitionArrow");
        panel.TransitionArrow.AddComponent<Image>();
        // Five empty UI holders, one per research branch, are handed to the panel.
        panel.AutomationResearch = UiChild("AutomationResearch", panel);
        panel.ShuntingResearch = UiChild("ShuntingResearch", panel);
        panel.TrackSpeedResearch = UiChild("TrackSpeedResearch", panel);
        panel.StationResearch = UiChild("StationResearch", panel);
        panel.NotificationResearch = UiChild("NotificationResearch", panel);
        return panel;
    }

    private ContractsPanel BuildContractsPanel(GameObject canvas, GameButtons buttons)
    {
        var panel = Panel<ContractsPanel>("ContractsPanel", canvas, buttons);
        panel.ContractController = contractController;
        panel.ContractsPanelItem = ContractsPanelItemPrefab();
        panel.DetailPanel = detailPanel;
        panel.ZeroText = Label("ZeroText", panel);
        panel.Content = UiChild("Content", panel);
        panel.AutoAcceptContracts = Ui<Toggle>("AutoAcceptContracts", panel);
        // On, as ContractController.AutoAccept starts.
        panel.AutoAcceptContracts.isOn = true;
        // The toggle's bool is discarded; the panel is only told that the value changed.
        panel.AutoAcceptContracts.onValueChanged.AddListener(_ => panel.AutoAcceptContractsChanged());
        // 0 shows the offers, 1 the contracts in progress; a click on the switch flips it.
        panel.ContractTypeSlider = Ui<Slider>("ContractTypeSlider", panel);
        panel.ContractTypeSlider.minValue = 0f;
        panel.ContractTypeSlider.maxValue = 1f;
        // The click-change component sits on the slider's own object and is pointed at that
        // slider.
        panel.ContractTypeSlider.gameObject.AddComponent<SliderClickChange>().Slider = panel.ContractTypeSlider;
        return panel;
    }

    private TrainsPanel BuildTrainsPanel(GameObject canvas, GameButtons buttons)
    {
        var panel = Panel<TrainsPanel>("TrainsPanel", canvas, buttons);
        panel.TrainController = trainController;
        panel.CameraController = cameraController;
        panel.DetailPanel = detailPanel;
        // One item prefab is shared by all three lists.
        var item = TrainsPanelItemPrefab();
        panel.AtSemaphoreList = TrainList("AtSemaphoreList", panel, item);
        panel.WaitingToEnterList = TrainList("WaitingToEnterList", panel, item);
        panel.JustArrivedList = TrainList("JustArrivedList", panel, item);
        return panel;
    }

    private TrainList TrainList(string name, Component panel, TrainsPanelItem item)
    {
        // Each list gets its own Content holder and zero-entries label under its own object.
        var list = Ui<TrainList>(name, panel);
        list.TrainsPanelItem = item;
        list.Content = UiChild("Content", list);
        list.ZeroText = Label("ZeroText", list);
        return list;
    }

    private AutomationPanel BuildAutomationPanel(GameObject canvas, GameButtons buttons)
    {
        var panel = Panel<AutomationPanel>("AutomationPanel", canvas, buttons);
        panel.AutomationController = automationController;
        panel.AutomationPanelItem = AutomationPanelItemPrefab();
        panel.TrainName = Label("TrainName", panel);
        panel.ItemsHolder = UiChild("ItemsHolder", panel);
        // The new-entry button calls the panel directly and is not stored.
        Button("NewEntryButton", panel, panel.NewEntryClicked);
        return panel;
    }

    private DebugPanel BuildDebugPanel(GameObject canvas, GameButtons buttons)
    {
        // Each debug button calls a handler on the panel, which holds the wallet, research, game
        // and music controllers those handlers use.
        var panel = Panel<DebugPanel>("DebugPanel", canvas, buttons);
        panel.CryptoCurrencyWallet = wallet;
        panel.ResearchController = researchController;
        panel.GameController = gameController;
        panel.MusicController = musicController;
        Button("MoneyButton", panel, panel.MoneyClicked);
        Button("MegaMoneyButton", panel, panel.MegaMoneyClicked);
        Button("ResearchButton", panel, panel.ResearchClicked);
        Button("ResearchAllButton", panel, panel.ResearchAllClicked);
        Button("SkipCampaignButton", panel, panel.SkipCampaignClicked);
        Button("MusicIncreaseButton", panel, panel.MusicIncreaseClicked);
        Button("MusicDecreaseButton", panel, panel.MusicDecreaseClicked);
        return panel;
    }

    private DetailPanel BuildDetailPanel(GameObject canvas)
    {
        // The three detail views are children of the detail panel, so the panel and its views
        // exist before any other HUD part is built.
        var panel = Ui<DetailPanel>("DetailPanel", canvas);
        panel.TrainDetail = BuildTrainDetail(panel);
        panel.ContractDetail = BuildContractDetail(panel);
        panel.StationDetail = BuildStationDetail(panel);
        return panel;
    }

    private TrainDetail BuildTrainDetail(DetailPanel panel)
    {
        var detail = Ui<TrainDetail>("TrainDetail", panel);
        // The animator added here is not assigned to any field.
        detail.gameObject.AddComponent<Animator>();
        detail.TrainController = trainController;
        detail.GameController = gameController;
        detail.ResearchController = researchController;
        detail.Colors = colors;
        detail.AutomationController = automationController;
        detail.TrainName = Label("TrainName", detail);
        detail.State = Label("State", detail);
        detail.ConvertInfo = Label("ConvertInfo", detail);
        detail.Automation = Button("Automation", detail, detail.AutomationClicked);
        detail.ChangeDirection = Button("ChangeDirection", detail, detail.ChangeDirectionClicked);
        detail.Detach = Button("Detach", detail, detail.DeatachLocomotiveClicked);
        detail.Shunting = Button("Shunting", detail, detail.ShuntingClicked);
        // This button calls the detail panel rather than the train detail.
        detail.ShowContract = Button("ShowContract", detail, panel.ShowContractForDisplayedTrain);
        detail.Destinations = DestinationsList("Destinations", detail);
        detail.TrainEnterGroup = UiChild("TrainEnterGroup", detail);
        // The enter-track selector sits under TrainEnterGroup, so the group can show or hide it.
        detail.TrainEnterTrackSelector = TrackSelector(detail.TrainEnterGroup);
        // The change-platform panel has its own selector and starts inactive.
        var changePlatform = Ui<ChangePlatformPanel>("ChangePlatformPanel", detail);
        changePlatform.TrackSelector = TrackSelector(changePlatform.gameObject);
        changePlatform.gameObject.SetActive(false);
        detail.ChangePlatformPanel = changePlatform;
        // Queued because gameButtons is built after the detail panel.
        onHudBuilt.Add(() => detail.GameButtons = gameButtons);
        return detail;
    }

    private ContractDetail BuildContractDetail(DetailPanel panel)
    {
        var detail = Ui<ContractDetail>("ContractDetail", panel);
        // Unlike the train and station details, the contract detail keeps its animator in a field.
        detail.Animator = detail.gameObject.AddComponent<Animator>();
        detail.ContractController = contractController;
        detail.ContractName = Label("ContractName", detail);
        detail.TrainTypeText = Label("TrainTypeText", detail);
        detail.CountText = Label("CountText", detail);
        detail.PaymentText = Label("PaymentText", detail);
        detail.PenalizationsText = Label("PenalizationsText", detail);
        detail.StatusText = Label("StatusText", detail);
        detail.Destinations = DestinationsList("Destinations", detail);
        detail.RunTrainPanel = UiChild("RunTrainPanel", detail);
        // The selector lives inside RunTrainPanel.
        detail.TrackSelector = TrackSelector(detail.RunTrainPanel);
        detail.Reject = Button("Reject", detail, detail.RejectContract);
        Button("ShowTrain", detail, detail.ShowTrain);
        return detail;
    }

    private StationDetail BuildStationDetail(DetailPanel panel)
    {
        var detail = Ui<StationDetail>("StationDetail", panel);
        detail.gameObject.AddComponent<Animator>();
        detail.ResearchController = researchController;
        detail.StationName = Label("StationName", detail);
        detail.AutoAcceptToggle = Ui<Toggle>("AutoAcceptToggle", detail);
        // The toggle's bool is discarded, as on the contracts panel.
        detail.AutoAcceptToggle.onValueChanged.AddListener(_ => detail.AutoAcceptContractsChanged());

        var timeline = Ui<Timeline>("Timeline", detail);
        timeline.TimeController = timeController;
        timeline.Timetable = timetable;
        timeline.TimelinePlatformPrefab = TimelinePlatformPrefab();
        timeline.TrainVisitPrefab = TrainVisitPrefab();
        timeline.PlatformsHolder = UiChild("PlatformsHolder", timeline);
        // Only the RectTransform of the current-time line is kept.
        timeline.CurrentTimeLine = UiChild("CurrentTimeLine", timeline).GetComponent<RectTransform>();
        timeline.TimeLabels = new List<TextMeshProUGUI>();
        timeline.TimeLabelLines = new List<RectTransform>();
        // Six pairs, TimeLabel0 to TimeLabel5 with TimeLabelLine0 to TimeLabelLine5; a label and
        // its line share the same index in the two lists.
        for (var i = 0; i < 6; i++)
        {
            timeline.TimeLabels.Add(Label("TimeLabel" + i, timeline));
            timeline.TimeLabelLines.Add(UiChild("TimeLabelLine" + i, timeline).GetComponent<RectTransform>());
        }

        // One popup, under the timeline, pointing back at the station detail.
        var popup = Ui<TrainPopup>("TrainPopup", timeline);
        popup.StationDetail = detail;
        popup.Colors = colors;
        popup.Image = popup.gameObject.AddComponent<Image>();
        popup.gameObject.AddComponent<Button>().onClick.AddListener(popup.TrainClicked);
        popup.TrainReportingNumber = Label("TrainReportingNumber", popup);
        timeline.TrainPopup = popup;

        detail.Timeline = timeline;
        return detail;
    }

    /// <summary>Eight platform buttons; each reports itself to ChooseTrack.</summary>
    private TrackSelector TrackSelector(GameObject parent)
    {
        var selector = Ui<TrackSelector>("TrackSelector", parent);
        selector.Colors = colors;
        selector.TrackButtons = new List<Button>();
        // Runs for i = 1 to 8, naming the buttons Track1 to Track8. The third pass, for example,
        // makes "Track3" and stores it at index 2 of TrackButtons.
        for (var i = 1; i <= 8; i++)
        {
            var button = Button("Track" + i, selector, null);
            // button is declared inside the loop body, so each lambda captures its own button and
            // reports it to ChooseTrack.
            button.onClick.AddListener(() => selector.ChooseTrack(button));
            selector.TrackButtons.Add(button);
        }
        return selector;
    }

    private Destinations DestinationsList(string name, Component parent)
    {
        var destinations = Ui<Destinations>(name, parent);
        // Reads destinationPrefab, which is null unless BuildHud has already set it.
        destinations.DestinationLinePrefab = destinationPrefab;
        return destinations;
    }

    private ModalDialog BuildModalDialog(GameObject canvas)
    {
        // Active at the start: its Awake hides it.
        var dialog = Ui<ModalDialog>("ModalDialog", canvas);
        dialog.GameController = gameController;
        dialog.TimeController = timeController;
        dialog.TitleText = Label("TitleText", dialog);
        dialog.ContentText = Label("ContentText", dialog);
        var continueButton = Button("ContinueButton", dialog, dialog.ContinueClicked);
        // The continue button's text is a child of that button.
        dialog.ContinueButtonText = Label("Text", continueButton);
        dialog.SkipButton = Button("SkipButton", dialog, dialog.SkipClicked);
        dialog.SkipButtonText = Label("Text", dialog.SkipButton);
        return dialog;
    }

    private ScoreInfo BuildScore(GameObject canvas)
    {
        var info = Ui<ScoreInfo>("ScoreInfo", canvas);
        info.gameObject.AddComponent<CanvasGroup>();
        info.ScoreText = Label("ScoreText", info);

        // The message panel is a child of the canvas, not of the score info, yet it is linked to
        // the score info two lines down.
        var messages = Ui<ScoreMessagePanel>("ScoreMessagePanel", canvas);
        messages.ScoreMessage = Label("ScoreMessage", messages);
        messages.gameObject.AddComponent<Image>();
        // A click on a score message calls OpenTrainDetail, which uses the detail panel set on the
        // next line.
        messages.gameObject.AddComponent<Button>().onClick.AddListener(messages.OpenTrainDetail);
        messages.DetailPanel = detailPanel;
        info.ScoreMessagePanel = messages;
        return info;
    }

    private void BuildTimeInfo(GameObject canvas)
    {
        var info = Ui<TimeInfo>("TimeInfo", canvas);
        info.TimeController = timeController;
        info.TimeText = Label("TimeText", info);
        // The four speed buttons call TimeController directly, and the time info keeps only their
        // Images; the pause button calls TimeZero.
        info.NormalButton = Button("NormalButton", info, timeController.TimeNormal).image;
        info.FastButton = Button("FastButton", info, timeController.TimeFast).image;
        info.FasterButton = Button("FasterButton", info, timeController.TimeFaster).image;
        info.PauseButton = Button("PauseButton", info, timeController.TimeZero).image;
    }

    private PauseController BuildPauseMenu(GameObject canvas)
    {
        // Active at the start: its Awake hides it.
        var menu = Ui<PauseController>("PauseMenu", canvas);
        menu.TimeController = timeController;
        menu.GameController = gameController;
        Button("ResumeButton", menu, menu.ClosePauseMenu);
        // Save and Load keep their buttons and labels; Resume and Quit are only wired to their
        // handlers.
        menu.SaveButton = Button("SaveButton", menu, menu.Save);
        menu.SaveText = Label("Text", menu.SaveButton);
        menu.LoadButton = Button("LoadButton", menu, menu.Load);
        menu.LoadText = Label("Text", menu.LoadButton);
        menu.LoadTextLast = Label("LastSavedLabel", menu.LoadButton);
        // The saved time sits under the "last saved" label, which in turn sits under the load
        // button.
        menu.LastSavedTime = Label("LastSavedTime", menu.LoadTextLast);
        Button("QuitButton", menu, menu.Quit);
        return menu;
    }

    // ---------------------------------------------------------------- HUD prefabs

    private GameObject DestinationPrefab()
    {
        // Unlike the other item prefabs, this one is returned as a GameObject, the type
        // Destinations.DestinationLinePrefab takes.
        var root = UiPrefab("Destination");
        var destination = root.AddComponent<Destination>();
        root.AddComponent<Image>();
        destination.ClickButton = root.AddComponent<Button>();
        destination.ClickButton.onClick.AddListener(destination.DestinationClicked);
        destination.Dest = Label("Dest", root);
        destination.Time = Label("Time", root);
        destination.Separator = UiChild("Separator", root).transform;
        return root;
    }

    private ContractsPanelItem ContractsPanelItemPrefab()
    {
        var root = UiPrefab("ContractsPanelItem");
        var item = root.AddComponent<ContractsPanelItem>();
        root.AddComponent<Image>();
        root.AddComponent<Button>().onClick.AddListener(item.ShowDetail);
        item.Title = Label("Title", root);
        item.Price = Label("Price", root);
        item.Type = Label("Type", root);
        item.NextArrival = Label("NextArrival", root);
        // root.transform chooses the Component overloads of these helpers, the same ones Button
        // requires.
        item.Destinations = DestinationsList("Destinations", root.transform);
        item.RejectButton = Button("RejectButton", root.transform, item.Reject);
        return item;
    }

    private TrainsPanelItem TrainsPanelItemPrefab()
    {
        var root = UiPrefab("TrainsPanelItem");
        var item = root.AddComponent<TrainsPanelItem>();
        root.AddComponent<Image>();
        root.AddComponent<Button>().onClick.AddListener(item.OnClick);
        item.ReportingNumber = Label("ReportingNumber", root);
        item.Destination = Label("Destination", root);
        item.Speed = Label("Speed", root);
        return item;
    }

    private ResearchPanelItem ResearchPanelItemPrefab()
    {
        var root = UiPrefab("ResearchPanelItem");
        var item = root.AddComponent<ResearchPanelItem>();
        item.Background = root.AddComponent<Image>();
        root.AddComponent<Button>().onClick.AddListener(item.ResearchButtonClicked);
        item.Title = Label("Title", root);
        item.Description = Label("Description", root);
        item.ProgressText = Label("ProgressText", root);
        item.Slider = UiChild("Slider", root).AddComponent<Slider>();
        return item;
    }

    private AutomationPanelItem AutomationPanelItemPrefab()
    {
        var root = UiPrefab("AutomationPanelItem");
        var item = root.AddComponent<AutomationPanelItem>();
        item.Background = root.AddComponent<Image>();
        // The node prefab is built under the prefab holder, not inside this item, and the item
        // only refers to it.
        item.AutomationNodeItem = AutomationNodeItemPrefab();

        item.TypeDropdown = UiChild("TypeDropdown", root).AddComponent<TMP_Dropdown>();
        // TypeChanged is the extension method defined at the end of the document, bound here to
        // this item.
        item.TypeDropdown.onValueChanged.AddListener(item.TypeChanged);
        item.SameStationVisitOrdinalNumberDropdown = UiChild("SameStationVisitOrdinalNumberDropdown", root).AddComponent<TMP_Dropdown>();
        // Five options, 1st to 5th, at dropdown values 0 to 4.
        foreach (var ordinal in new[] { "1st", "2nd", "3rd", "4th", "5th" })
        {
            item.SameStationVisitOrdinalNumberDropdown.options.Add(new TMP_Dropdown.OptionData(ordinal));
        }
        // Bound to this item through the extension below; the dropdown's int value is not used.
        item.SameStationVisitOrdinalNumberDropdown.onValueChanged.AddListener(item.OrdinalChanged);

        item.SelectStation = SelectObject("SelectStation", root, item.SelectStationClicked);
        item.SelectTrain = SelectObject("SelectTrain", root, item.SelectTrainClicked);
        item.SelectSemaphore = SelectObject("SelectSemaphore", root, item.SelectSemaphoreClicked);
        item.NodeItems = UiChild("NodeItems", root);
        item.SelectedHint = UiChild("SelectedHint", root);
        item.SelectedHint.AddComponent<Image>();
        Button("RemoveButton", root.transform, item.Remove);
        return item;
    }

    private SelectObject SelectObject(string name, GameObject parent, UnityAction onClick)
    {
        // Stacks the select button, the SelectObject, its Blinker and its Name label on one button
        // object.
        var button = Button(name, parent.transform, onClick);
        var select = button.gameObject.AddComponent<SelectObject>();
        select.Button = button;
        select.Blinker = button.gameObject.AddComponent<Blinker>();
        select.Name = Label("Name", button);
        return select;
    }

    private AutomationNodeItem AutomationNodeItemPrefab()
    {
        var root = UiPrefab("AutomationNodeItem");
        // Its remove button calls the node item's own Remove.
        var item = root.AddComponent<AutomationNodeItem>();
        root.AddComponent<Image>();
        item.NodeName = Label("NodeName", root);
        item.NodeState = Label("NodeState", root);
        Button("RemoveButton", root.transform, item.Remove);
        return item;
    }

    private TimelinePlatform TimelinePlatformPrefab()
    {
        var root = UiPrefab("TimelinePlatform");
        var platform = root.AddComponent<TimelinePlatform>();
        platform.PlatformNumber = Label("PlatformNumber", root);
        var line = UiChild("PlatformLine", root);
        line.AddComponent<Image>();
        // The line receives an Image, but the platform keeps only its RectTransform.
        platform.PlatformLine = line.GetComponent<RectTransform>();
        return platform;
    }

    private TrainVisit TrainVisitPrefab()
    {
        var root = UiPrefab("TrainVisit");
        var visit = root.AddComponent<TrainVisit>();
        root.AddComponent<Image>();
        // The visit's root RectTransform is its rectangle; the MinSizer child carries a
        // LayoutElement.
        visit.Rectangle = root.GetComponent<RectTransform>();
        visit.MinSizer = UiChild("MinSizer", root);
        visit.MinSizer.AddComponent<LayoutElement>();
        return visit;
    }

    // ---------------------------------------------------------------- wiring of the scene objects

    private void Wire()
    {
        var g = gameController;
        // Every GameController link is set here, after the HUD, because some of its targets
        // (DetailPanel, GameButtons, ContractsPanel) exist only once BuildHud has run.
        g.GameBoard = gameBoard;
        // The dialog prefab is made only at this point, directly into GameController.
        g.BoardDialogPrefab = BoardDialogPrefab();
        g.DecreasingScore = decreasingScore;
        g.ModalDialog = modalDialog;
        g.LevelController = levelController;
        g.TimeController = timeController;
        g.TrainController = trainController;
        g.RoutingController = routingController;
        g.BuyController = buyController;
        g.Interlocking = interlocking;
        g.Timetable = timetable;
        g.GameGrid = gameGrid;
        g.ContractController = contractController;
        g.DetailPanel = detailPanel;
        g.TimetableInfo = timetableInfo;
        g.GameButtons = gameButtons;
        g.CameraController = cameraController;
        g.Colors = colors;
        g.AnalyticsController = analyticsController;
        g.ResearchController = researchController;
        g.ContractsPanel = contractsPanel;
        g.InputController = inputController;
        g.AutomationController = automationController;
        g.ManualRoutingController = manualRoutingController;
        g.ScrollTextPrefab = scrollTextPrefab;
        g.MusicController = musicController;

        // Requires BuildGameButtons to have set ResearchButton, which is why this runs in Wire.
        researchController.ButtonImage = gameButtons.ResearchButton.image;
        researchController.Colors = colors;

        timeController.GameController = gameController;
        routingController.Interlocking = interlocking;

        // The train prefab is made here, when handing it to TrainController.
        trainController.BoardTrainPrefab = BoardTrainPrefab();
        trainController.GameBoard = gameBoard;
        trainController.Timetable = timetable;
        trainController.TimeController = timeController;
        trainController.AutomationController = automationController;

        var l = levelController;
        l.GameBoard = gameBoard;
        l.GameBoardBuilder = gameBoardBuilder;
        l.GameController = gameController;
        l.TimeController = timeController;
        l.TrainController = trainController;
        l.GameGrid = gameGrid;
        l.Interlocking = interlocking;
        l.DecreasingScore = decreasingScore;
        l.Wallet = wallet;
        l.Timetable = timetable;
        l.InputController = inputController;
        l.CameraController = cameraController;

        buyController.GameBoard = gameBoard;
        buyController.CryptoCurrencyWallet = wallet;
        buyController.ResearchController = researchController;

        var c = contractController;
        c.TimeController = timeController;
        c.TrainController = trainController;
        c.LevelController = levelController;
        c.CryptoCurrencyWallet = wallet;
        c.GameBoard = gameBoard;
        c.Timetable = timetable;
        c.ModalDialog = modalDialog;
        c.DetailPanel = detailPanel;

        automationController.InputController = inputController;
        automationController.ManualRoutingController = manualRoutingController;
        automationController.RoutingController = routingController;
        automationController.GameController = gameController;
        automationController.TrainController = trainController;

        analyticsController.TimeController = timeController;
        analyticsController.Wallet = wallet;
        analyticsController.ContractController = contractController;
        analyticsController.DecreasingScore = decreasingScore;

        musicController.TrainController = trainController;
        // Only one track is offered: the blank one, built under the music controller's object.
        musicController.AvailableTracks = new List<MusicTrack> { BlankMusicTrack(musicController.gameObject) };

        cameraController.BoardCamera = boardCamera;
        cameraController.GameBoard = gameBoard;
        cameraController.PhysicsRaycaster = physicsRaycaster;

        // DecreasingScore and the wallet both report to the same ScoreInfo.
        decreasingScore.ScoreInfo = scoreInfo;
        wallet.ScoreInfo = scoreInfo;
        wallet.ResearchController = researchController;
        wallet.ScrollTextPrefab = scrollTextPrefab;

        // The builder, grid and board reference one another. These are only field assignments, so
        // the order of these lines makes no difference.
        gameBoardBuilder.GameBoard = gameBoard;
        gameBoardBuilder.GameGrid = gameGrid;
        gameGrid.GameBoard = gameBoard;
        gameGrid.CurrencyWallet = wallet;
        gameGrid.ScrollTextPrefab = scrollTextPrefab;
        gameGrid.ResearchController = researchController;

        // Also gives input its PauseController, the last HUD part BuildHud makes.
        inputController.GameController = gameController;
        inputController.GameButtons = gameButtons;
        inputController.TimeController = timeController;
        inputController.PauseController = pauseController;
    }

    // ---------------------------------------------------------------- object helpers

    /// <summary>A root object of the scene, inactive until the scene is complete.</summary>
    private GameObject Root(string name, bool ui = false)
    {
        // UI roots get their RectTransform at creation; the canvas is the only one.
        var go = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        // Turned off before the caller adds anything, so none of the components added later reach
        // Awake during the build.
        go.SetActive(false);
        roots.Add(go);
        return go;
    }

    /// <summary>A prefab: active itself, kept under the inactive prefab root.</summary>
    private GameObject Prefab(string name)
    {
        // Not turned off on its own object; it sits inactive in the hierarchy only because the
        // holder is inactive.
        var go = new GameObject(name);
        go.transform.SetParent(prefabs, false);
        return go;
    }

    private GameObject UiPrefab(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.layer = uiLayer;
        go.transform.SetParent(prefabs, false);
        return go;
    }

    private static GameObject Child(string name, GameObject parent)
    {
        var go = new GameObject(name);
        // false keeps the new object's local position at zero, so it lands on its parent.
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>
    /// Forwards to the Component overload through the parent's transform.
    /// </summary>
    private GameObject UiChild(string name, GameObject parent) => UiChild(name, parent.transform);

    private GameObject UiChild(string name, Component parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.layer = uiLayer;
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>
    /// Each UI piece is a new RectTransform child on uiLayer with exactly one component of type T
    /// added.
    /// </summary>
    private T Ui<T>(string name, GameObject parent) where T : Component => UiChild(name, parent).AddComponent<T>();

    private T Ui<T>(string name, Component parent) where T : Component => UiChild(name, parent).AddComponent<T>();

    private TextMeshProUGUI Label(string name, GameObject parent) => Ui<TextMeshProUGUI>(name, parent);

    private TextMeshProUGUI Label(string name, Component parent) => Ui<TextMeshProUGUI>(name, parent);

    /// <summary>A button with its image; onClick calls the handler the scene wired to it.</summary>
    private Button Button(string name, Component parent, UnityAction onClick)
    {
        // Takes a Component parent, so GameObject parents are passed as .transform.
        var go = UiChild(name, parent);
        go.AddComponent<Image>();
        var button = go.AddComponent<Button>();
        // A null handler leaves onClick empty; TrackSelector relies on this and attaches its own
        // listener afterwards.
        if (onClick != null)
        {
            button.onClick.AddListener(onClick);
        }
        return button;
    }
}

/// <summary>
/// The scene's calls of the automation item's dropdowns, which pass the dropdown itself. Bound to the
/// item, so a copy of the prefab calls its own item.
/// </summary>
internal static class AutomationPanelItemCalls
{
    /// <summary>
    /// Converting this extension method to a delegate binds it to the item passed as its first
    /// argument. The int from onValueChanged is ignored and the item's own TypeDropdown is passed
    /// instead.
    /// </summary>
    public static void TypeChanged(this AutomationPanelItem item, int value) => item.AutomationTypeChanged(item.TypeDropdown);

    /// <summary>
    /// Works like TypeChanged, but passes the ordinal dropdown to
    /// SameStationVisitOrdinalNumberChanged.
    /// </summary>
    public static void OrdinalChanged(this AutomationPanelItem item, int value) =>
        item.SameStationVisitOrdinalNumberChanged(item.SameStationVisitOrdinalNumberDropdown);
}
