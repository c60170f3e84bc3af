using System;
using System.Collections;
using System.Linq;
using Game;
using Game.Automation;
using Game.Contract;
using Game.Level;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using IntegrationTests;
using JobTests;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;

namespace GameRules
{
    /// <summary>
    /// Rules of contracts, the timetable, automation and scoring that once went wrong at run time.
    /// Each test loads the Main scene with the level it names.
    /// </summary>
    public abstract class GameRulesTest : BaseIntegrationTest
    {
        protected abstract string Level { get; }

        [SetUp]
        public new void Setup()
        {
            LevelConfiguration.CurrentLevel = Level;
            base.Setup();
        }

        protected Station StationNamed(string name) => StationRepository.GetStationByName(name);

        /// <summary>An accepted commuter contract for the schedule; its train spawns when due.</summary>
        protected Contract Accept(ScheduledTrain schedule, int number)
        {
            return GameController.ContractController.CreateAcceptedContractFromSchedule(schedule,
                TrainType.COMMUTER, ReuseMode.ARRIVE_EXIT, number, true, TimeSpan.FromHours(0), 1, 2000, 400, 100);
        }

        /// <summary>Steps frames until the contract's train is on the board, or fails after the given frames.</summary>
        protected IEnumerator WaitForTrain(Contract contract, int frames)
        {
            for (var i = 0; i < frames && TrainOf(contract) == null; i++)
            {
                yield return null;
            }
            Assert.NotNull(TrainOf(contract), "no train came for contract " + contract.ContractNumber);
        }

        protected Train TrainOf(Contract contract) =>
            GameController.TrainController.Trains.FirstOrDefault(train => train.Schedule.Contract == contract);
    }

    public class AutomationRulesTest : GameRulesTest
    {
        protected override string Level => "test/automationTest";

        /// <summary>
        /// Rules made in the automation panel count station visits from 1, as a train does, so a
        /// rule for a station fires on the first visit there; a second rule of the same kind takes
        /// the second visit.
        /// </summary>
        [UnityTest]
        public IEnumerator NewRulesCountVisitsFromOne()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            var central = StationNamed("Central");
            var contract = Accept(new ScheduledTrainBuilder("Os 1000", TimeSpan.FromHours(0), RailroadDirection.West)
                .WithStop(central, 1).WithPass(StationNamed("East End"), 1).HavingLocomotive().Build(), 200);

            var first = GameController.AutomationController.NewTrainAutomation(contract, TrainAutomation.AutomationType.StationArrival);
            GameController.AutomationModeOn(first);
            GameController.AutomationController.StationClicked(central);
            var second = GameController.AutomationController.NewTrainAutomation(contract, TrainAutomation.AutomationType.StationArrival);
            GameController.AutomationModeOn(second);
            GameController.AutomationController.StationClicked(central);

            Assert.AreEqual(1, first.SameStationVisitOrdinalNumber);
            Assert.AreEqual(2, second.SameStationVisitOrdinalNumber);
            yield return null;
        }

        /// <summary>
        /// Clicking "change direction" again while recording keeps one reversal: two would turn
        /// the train twice, that is not at all.
        /// </summary>
        [UnityTest]
        public IEnumerator ChangeDirectionIsRecordedOnce()
        {
            SetupScene();
            var contract = Accept(new ScheduledTrainBuilder("Os 1000", TimeSpan.FromHours(0), RailroadDirection.West)
                .WithStop(StationNamed("Central"), 1).WithPass(StationNamed("East End"), 1).HavingLocomotive().Build(), 200);
            var automation = GameController.AutomationController.NewTrainAutomation(contract, TrainAutomation.AutomationType.StationArrival);
            GameController.AutomationModeOn(automation);

            GameController.AutomationController.ChangeTrainDirection();
            GameController.AutomationController.ChangeTrainDirection();

            Assert.AreEqual(1, automation.Entries.OfType<TrainChangeDirectionEntry>().Count());
            yield return null;
        }

        /// <summary>
        /// A game with automation rules on board nodes saves and loads, and a rule that has fired
        /// for a train still knows that train afterwards, so it does not fire for it again.
        /// </summary>
        [UnityTest]
        public IEnumerator SaveAndLoadKeepAutomation()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            var contract = Accept(new ScheduledTrainBuilder("Os 1000", TimeSpan.FromHours(0), RailroadDirection.West)
                .WithStop(StationNamed("Central"), 1).WithPass(StationNamed("East End"), 1).HavingLocomotive().Build(), 200);
            var automation = GameController.AutomationController.NewTrainAutomation(contract, TrainAutomation.AutomationType.AutoSemaphoreApproach);
            automation.Entries.Add(new ManualSemaphoreAutomationEntry((Semaphore) NodeRepository.GetNodeByName("Node:Semaphore:14:4")) {State = Node.State.Allocated});
            automation.Entries.Add(new SwitchAutomationEntry((Switch) NodeRepository.GetNodeByName("Node:Switch:8:4")));
            yield return WaitForTrain(contract, 50);
            var train = TrainOf(contract);
            automation.LastFiredFor = train;

            SaveLoad();

            var loaded = GameController.ContractController.Contracts.Single(c => c.ContractNumber == 200).Automation.Single();
            Assert.AreEqual(2, loaded.Entries.Count);
            Assert.NotNull(loaded.LastFiredFor);
            Assert.AreEqual(train.Uuid, loaded.LastFiredFor.Uuid);
        }

        /// <summary>
        /// While a rule is recorded, a right click on an auto semaphore that holds no route deletes
        /// nothing and records nothing.
        /// </summary>
        [UnityTest]
        public IEnumerator RightClickOnARedSemaphoreRecordsNothing()
        {
            SetupScene();
            var contract = Accept(new ScheduledTrainBuilder("Os 1000", TimeSpan.FromHours(0), RailroadDirection.West)
                .WithStop(StationNamed("Central"), 1).WithPass(StationNamed("East End"), 1).HavingLocomotive().Build(), 200);
            var automation = GameController.AutomationController.NewTrainAutomation(contract, TrainAutomation.AutomationType.AutoSemaphoreApproach);
            GameController.AutomationModeOn(automation);

            GameController.RoutingController.DeletePathFromSemaphore((Semaphore) NodeRepository.GetNodeByName("Node:Semaphore:5:4"));

            Assert.IsEmpty(automation.Entries);
            yield return null;
        }

        /// <summary>
        /// A rule that waits for another contract's train at a semaphore does not fire when a train
        /// of a third contract comes there.
        /// </summary>
        [UnityTest]
        public IEnumerator OtherTrainRuleWaitsForThatTrain()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            var owner = Accept(new ScheduledTrainBuilder("Os 1000", TimeSpan.FromHours(0), RailroadDirection.East)
                .WithStop(StationNamed("Coach Yard"), 1).WithPass(StationNamed("Central"), 1).HavingLocomotive().Build(), 200);
            var approaching = Accept(new ScheduledTrainBuilder("Os 2000", TimeSpan.FromHours(0), RailroadDirection.East)
                .WithStop(StationNamed("East End"), 1).WithStop(StationNamed("Coach Yard"), 1).HavingLocomotive().Build(), 300);
            var watched = Accept(new ScheduledTrainBuilder("Os 3000", TimeSpan.FromHours(5), RailroadDirection.East)
                .WithStop(StationNamed("East End"), 1).WithStop(StationNamed("Coach Yard"), 1).HavingLocomotive().Build(), 400);
            var semaphore = (Semaphore) NodeRepository.GetNodeByName("Node:Semaphore:5:4");
            var rule = new TrainAutomation(TrainAutomation.AutomationType.OtherTrainAutoSemaphoreApproach)
            {
                Semaphore = (Semaphore) NodeRepository.GetNodeByName("Node:Semaphore:5:1"), OtherTrain = watched
            };
            rule.Entries.Add(new AutoSemaphoreAutomationEntry(semaphore)
            {
                SemaphoreState = Node.State.Allocated, Connection = (Connection) NodeRepository.GetNodeByName("Node:AutoBlock:9:4")
            });
            owner.Automation.Add(rule);
            yield return WaitForTrain(owner, 50);
            yield return WaitForTrain(approaching, 50);
            var train = TrainOf(approaching);

            for (var i = 0; i < 5000 && !train.StopReasons.Contains(StopReason.Semaphore); i++)
            {
                yield return null;
            }

            Assert.IsTrue(train.StopReasons.Contains(StopReason.Semaphore));
            Assert.AreEqual(Node.State.Free, semaphore.AllocationState);
        }
    }

    public class TimetableRulesTest : GameRulesTest
    {
        protected override string Level => "test/automationTest";

        /// <summary>
        /// A contract accepted just after another train entered is due a minute before it (a
        /// stop is prepared a minute early), so it sorts before a train already released; its
        /// train must still come.
        /// </summary>
        [UnityTest]
        public IEnumerator ContractAcceptedRightAfterADepartureGetsItsTrain()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            var passing = Accept(new ScheduledTrainBuilder("Os 1000", TimeSpan.FromHours(0), RailroadDirection.West)
                .WithPass(StationNamed("Central"), 1).WithPass(StationNamed("East End"), 1).HavingLocomotive().Build(), 200);
            yield return WaitForTrain(passing, 50);

            var stopping = Accept(new ScheduledTrainBuilder("Os 2000", TimeSpan.FromHours(0), RailroadDirection.East)
                .WithStop(StationNamed("Coach Yard"), 1).WithStop(StationNamed("East End"), 1).HavingLocomotive().Build(), 300);
            Assert.Less(stopping.ActiveSchedule.PrepareTime, passing.ActiveSchedule.PrepareTime);
            yield return WaitForTrain(stopping, 50);
        }

        /// <summary>
        /// Rejecting a contract whose train has already left takes its trains out of the timetable;
        /// the next train of another contract still comes when due.
        /// </summary>
        [UnityTest]
        public IEnumerator RejectingAContractKeepsTheNextTrainDue()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            var rejected = Accept(new ScheduledTrainBuilder("Os 1000", TimeSpan.FromHours(0), RailroadDirection.West)
                .WithPass(StationNamed("Central"), 1).WithPass(StationNamed("East End"), 1).HavingLocomotive().Build(), 200);
            var later = Accept(new ScheduledTrainBuilder("Os 2000", GameController.TimeController.CurrentTime.Add(TimeSpan.FromMinutes(2)), RailroadDirection.East)
                .WithStop(StationNamed("Coach Yard"), 1).WithStop(StationNamed("East End"), 1).HavingLocomotive().Build(), 300);
            yield return WaitForTrain(rejected, 50);
            Assert.IsNull(TrainOf(later));

            GameController.ContractController.Reject(rejected);
            GameController.ModalDialog.ContinueClicked();
            GameController.TimeController.TimeFaster();
            yield return WaitForTrain(later, 1000);
        }
    }

    public class TrainCrashTest : GameRulesTest
    {
        protected override string Level => "test/automationTest";

        /// <summary>
        /// Two trains whose shapes meet on a node held by neither shunting end the game; the
        /// dialog's Continue restarts the level.
        /// </summary>
        [UnityTest]
        public IEnumerator TrainsMeetingOnATrackCrash()
        {
            SetupScene();
            var track = StationNamed("Central").Tracks[1];
            GameController.TrainController.SpawnDebugTrain(track);
            yield return null;
            Assert.IsFalse(GameController.ModalDialog.IsEnabled());
            GameController.TrainController.SpawnDebugTrain(track);
            yield return null;
            yield return null;
            Assert.IsTrue(GameController.ModalDialog.IsEnabled());
            StringAssert.Contains("have crashed", GameController.ModalDialog.ContentText.text);
            GameController.ModalDialog.ContinueClicked();
            yield return null;
            Assert.IsFalse(GameController.TrainController.Trains.Any());
        }
    }

    public class ScoreLevelsTest : GameRulesTest
    {
        protected override string Level => "level2";

        /// <summary>
        /// After the level is loaded again, a train sent off before its stops costs the missed-stop
        /// penalty once, and the score shown is the new one.
        /// </summary>
        [UnityTest]
        public IEnumerator ReloadedLevelCountsAMissedStopOnce()
        {
            SetupScene();
            GameController.LevelController.LoadLevelFromFile("level2");
            GameController.TimeController.TimeFaster();
            while (!GameController.TrainController.Trains.Any())
            {
                yield return null;
            }
            var score = GameController.DecreasingScore.Score;

            GameController.TrainController.DisposeTrain(GameController.TrainController.Trains.First());

            Assert.AreEqual(score - 30, GameController.DecreasingScore.Score);
            Assert.AreEqual("Score: " + (score - 30), GameController.DecreasingScore.ScoreInfo.ScoreText.text);
        }

        /// <summary>
        /// Level 1 done, "Continue" brings level 2.
        /// </summary>
        [UnityTest]
        public IEnumerator Level1IsFollowedByLevel2()
        {
            SetupScene();
            GameController.LevelController.LoadLevelFromFile("level1");
            GameController.LoadNextLevel();
            Assert.AreEqual("level2", GameController.LevelController.CurrentLevel.Name);
            yield return null;
        }

        /// <summary>The "next level" dialog asked for in milliseconds comes after that many milliseconds.</summary>
        [UnityTest]
        public IEnumerator NextLevelDialogAfterMilliseconds()
        {
            SetupScene();
            GameController.ShowNextLevelDialog(500);
            for (var i = 0; i < 50 && !GameController.ModalDialog.IsEnabled(); i++)
            {
                yield return null;
            }
            Assert.AreEqual("Great", GameController.ModalDialog.TitleText.text);
        }

        /// <summary>The Central to East End train starts on its Central platform heading east.</summary>
        [UnityTest]
        public IEnumerator CentralToEastHeadsEast()
        {
            SetupScene();
            GameController.Timetable.AddTrain(TrainLibrary.CentralToEast("Os2621", GameController.TimeController.CurrentTime));
            Train Spawned() => GameController.TrainController.Trains.FirstOrDefault(train => train.Schedule.ReportingNumber == "Os2621");
            for (var i = 0; i < 50 && Spawned() == null; i++)
            {
                yield return null;
            }
            Assert.AreEqual(RailroadDirection.East, Spawned().Direction);
        }
    }

    public class SaveGameTest : GameRulesTest
    {
        protected override string Level => "debug";

        /// <summary>Loading a named save restores that save, though another one was made after it.</summary>
        [UnityTest]
        public IEnumerator LoadRestoresTheNamedSave()
        {
            SetupScene();
            GameController.TimeController.TimeFaster();
            yield return null;
            var saved = GameController.TimeController.CurrentTime;
            GameController.Save("first");
            yield return null;
            GameController.Save("second");
            GameController.Load("first");
            Assert.AreEqual(saved, GameController.TimeController.CurrentTime);
        }
    }

    public class MusicTest : GameRulesTest
    {
        protected override string Level => "debug";

        /// <summary>
        /// A music part still fading out after a level down comes back when the level goes up again
        /// at once, and the music plays on.
        /// </summary>
        [UnityTest]
        public IEnumerator FadingPartComesBack()
        {
            SetupScene();
            var track = GameController.MusicController.AvailableTracks.Single();
            track.SetLevel(2);
            for (var i = 0; i < 300; i++)
            {
                yield return null;
            }
            track.SetLevel(1);
            yield return null;
            track.SetLevel(2);
            for (var i = 0; i < 300; i++)
            {
                yield return null;
            }
            Assert.AreEqual(2, track.Level);
            Assert.IsTrue(track.RhQuiet.Source.isPlaying);
        }
    }

    public class DebugEconomyTest : GameRulesTest
    {
        protected override string Level => "debug";

        /// <summary>
        /// After the level is loaded again, a contract train sent off before its stops costs the
        /// missed-stop penalty once, and a switch run through costs 500 once.
        /// </summary>
        [UnityTest]
        public IEnumerator ReloadedLevelChargesPenaltiesOnce()
        {
            SetupScene();
            GameController.LevelController.LoadLevelFromFile("debug");
            var contract = Accept(new ScheduledTrainBuilder("Os 1000", TimeSpan.FromHours(0), RailroadDirection.East)
                .WithPass(StationNamed("West End"), 1).WithStop(StationNamed("Central"), 1).WithPass(StationNamed("East End"), 1)
                .HavingLocomotive().Build(), 200);
            yield return WaitForTrain(contract, 50);
            var wallet = GameController.LevelController.Wallet;
            var money = wallet.MoneyAmount;

            GameController.TrainController.DisposeTrain(TrainOf(contract));

            Assert.AreEqual(money - contract.MissedStopPenalization, wallet.MoneyAmount);

            money = wallet.MoneyAmount;
            EventManager.TriggerEvent(EventManager.RunThrough, NodeRepository.GetNodes().OfType<Switch>().First());
            Assert.AreEqual(money - 500, wallet.MoneyAmount);
        }
    }

    public class DialogClockTest : PlayerTest
    {
        protected override string Level => "tutorial1";

        /// <summary>A dialog opened by a dialog's button holds the clock: Skip tutorial opens level 1's "Scoring".</summary>
        [UnityTest]
        public IEnumerator DialogOpenedByADialogHoldsTheClock()
        {
            SetupScene();
            yield return Press("ModalDialog/SkipButton");
            Assert.AreEqual("Scoring", GameController.ModalDialog.TitleText.text);
            var time = GameController.TimeController.CurrentTime;
            yield return Until(() => false, 20);
            Assert.AreEqual(time, GameController.TimeController.CurrentTime);
        }
    }

    public class CouplingTest : PlayerTest
    {
        protected override string Level => "shuntingTest";

        /// <summary>
        /// A locomotive shunted into a track from its east end, where a train stands, does not couple
        /// while its own tail is still off the track.
        /// </summary>
        [UnityTest]
        public IEnumerator NoCouplingHalfOffTheEastEnd()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            var track = StationTrack("Central", 1);
            var standing = GameController.TrainController.SpawnDebugTrain(track);
            var loco = GameController.TrainController.SpawnFreeLocomotive((Track) NodeRepository.GetNodeByName("Node:Track:2:20,8-31,8"), RailroadDirection.West);
            GameController.TimeController.TimeFaster();
            yield return Until(() => standing.CurrentSpeed == 0 && standing.TargetSpeed == 0 && loco.CurrentSpeed == 0, 1000);
            Assert.NotNull(GameController.Interlocking.CreatePath((Semaphore) NodeRepository.GetNodeByName("Node:Semaphore:20:8"), track, true));
            yield return Until(() => !GameController.TrainController.Trains.Contains(loco) || loco.Head == track && loco.CurrentSpeed == 0, 1000);
            Assert.Contains(loco, GameController.TrainController.Trains.ToList());
            Assert.AreNotEqual(loco.Head, loco.Tail);
        }

        /// <summary>
        /// A free locomotive shunted onto the track where a train stands couples to it; the detail panel
        /// left open on the absorbed locomotive goes on updating, and the coupled train holds the track.
        /// </summary>
        [UnityTest]
        public IEnumerator DetailOfAbsorbedLocomotive()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            var track = StationTrack("Central", 2);
            var standing = GameController.TrainController.SpawnDebugTrain(track);
            var loco = GameController.TrainController.SpawnFreeLocomotive((Track) NodeRepository.GetNodeByName("Node:Track:2:2,2-6,2"), RailroadDirection.East);
            GameController.TimeController.TimeFaster();
            yield return Click(loco);
            yield return Until(() => standing.CurrentSpeed == 0 && standing.TargetSpeed == 0 && loco.CurrentSpeed == 0, 1000);
            Assert.NotNull(GameController.Interlocking.CreatePath((Semaphore) NodeRepository.GetNodeByName("Node:Semaphore:6:2"), track, true));
            yield return Until(() => !GameController.TrainController.Trains.Contains(loco), 1000);
            yield return null;
            Assert.IsFalse(GameController.TrainController.Trains.Contains(loco));
            Assert.AreEqual(loco.Schedule.ReportingNumber, GameController.DetailPanel.TrainDetail.TrainName.text);
            Assert.AreEqual(new[] { standing }, track.Trains);
            Assert.Contains(track, standing.OccupiedNodes);
        }
    }

    public class EnteringQueueTest : PlayerTest
    {
        protected override string Level => "level2";

        /// <summary>Two trains waiting for the same track: when it frees, the first enters and the second waits.</summary>
        [UnityTest]
        public IEnumerator QueuedTrainsEnterOneByOne()
        {
            SetupScene();
            yield return Key(KeyCode.Alpha3);
            var eastEnd = StationTrack("East End", 1);
            var waiting = GameController.StationRepository.GetStationByName("East End").WaitingTrains;
            yield return Until(() => waiting.Count == 2);
            yield return Click("Node:Semaphore:31:5");
            yield return Click(StationTrack("Central", 3));
            yield return Until(() => waiting.Count < 2);
            yield return Until(() => false, 50);
            Assert.AreEqual(1, eastEnd.Trains.Count);
            Assert.AreEqual(1, waiting.Count);
            Assert.IsFalse(GameController.ModalDialog.IsEnabled());
        }
    }

    public class RejectedTrialTest : PlayerTest
    {
        protected override string Level => "debug";

        /// <summary>A trial train rejected after it left its origin runs on without a contract and still shows its detail.</summary>
        [UnityTest]
        public IEnumerator RejectedTrialTrainShowsItsStops()
        {
            SetupScene();
            var contracts = GameController.ContractController;
            contracts.AutoAccept = false;
            var contract = new Contract(TrainType.COMMUTER, ReuseMode.ARRIVE_EXIT, 900,
                new ContractedStationVisit(GameController.StationRepository.GetStationByName("West End"), TimeSpan.FromMinutes(1), false),
                new ContractedStationVisit(GameController.StationRepository.GetStationByName("East End"), TimeSpan.FromMinutes(1), true),
                null, true, TimeSpan.FromHours(1), 10, TimeSpan.FromHours(12));
            contracts.AddContract(contract);
            contracts.RunTrial(contract, 1);
            var train = contract.Prototype;
            yield return Click("Node:Semaphore:4:2");
            yield return Click(StationTrack("Central", 1));
            yield return Until(() => !contract.PrototypeInOrigin);
            yield return Click(train);
            yield return Press(GameController.DetailPanel.TrainDetail.ShowContract);
            yield return Press(GameController.DetailPanel.ContractDetail.Reject);
            yield return Press("ModalDialog/ContinueButton");
            Assert.AreEqual(ContractStatus.REJECTED, contract.Status);
            yield return Click(train);
            Assert.AreEqual(train.Schedule.ReportingNumber, GameController.DetailPanel.TrainDetail.TrainName.text);
            Assert.IsNotEmpty(GameController.DetailPanel.TrainDetail.Destinations.GetComponentsInChildren<Game.Hud.Destination>());
        }
    }
}
