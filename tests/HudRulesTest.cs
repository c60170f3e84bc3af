/*
 * Tests of HUD behaviour built on PlayerTest: each test picks a level through the Level override,
 * calls SetupScene, drives the game through GameController, yields frames so the scene can update,
 * and then asserts on what the HUD shows or holds.
 */
using System;
using System.Collections;
using System.Linq;
using Game;
using Game.Contract;
using Game.Hud;
using Game.Schedule;
using NUnit.Framework;
using UnityEngine.TestTools;

namespace JobTests
{
    public class HudRulesTest : PlayerTest
    {
        /// <summary>
        /// The stations looked up by name below ("West End", "East End", "Central") must exist in
        /// this level.
        /// </summary>
        protected override string Level => "debug";

        /// <summary>A contract's stop of two and a half hours reads "2 h 30 min" in its stop list.</summary>
        [UnityTest]
        public IEnumerator LongStopInHoursAndMinutes()
        {
            SetupScene();
            var stations = GameController.StationRepository;
            // The Central visit lasts 150 minutes, which is 2 × 60 + 30, so the expected text
            // reads "2 h 30 min".
            var contract = new Contract(TrainType.COMMUTER, ReuseMode.ARRIVE_EXIT, 900,
                new ContractedStationVisit(stations.GetStationByName("West End"), TimeSpan.FromMinutes(1), false),
                new ContractedStationVisit(stations.GetStationByName("East End"), TimeSpan.FromMinutes(1), true),
                new ContractedStationVisit(stations.GetStationByName("Central"), TimeSpan.FromMinutes(150), false),
                false, TimeSpan.FromHours(1), 10, TimeSpan.FromHours(12));
            GameController.ContractController.AddContract(contract);
            GameController.DetailPanel.ShowContract(contract);
            // Lets one frame pass before the detail panel's destination rows are queried.
            yield return null;
            var lines = GameController.DetailPanel.ContractDetail.Destinations.GetComponentsInChildren<Destination>();
            Assert.AreEqual("stops for 2 h 30 min", lines[1].Time.text);
        }

        /// <summary>Only the train shown in the detail panel is highlighted: picking another train, or a scheduled one, drops the old highlight.</summary>
        [UnityTest]
        public IEnumerator OnlyTheShownTrainIsHighlighted()
        {
            SetupScene();
            var first = GameController.TrainController.SpawnDebugTrain(StationTrack("Central", 1));
            var second = GameController.TrainController.SpawnDebugTrain(StationTrack("Central", 2));
            // Clicking a train shows it in the detail panel, so each click moves the highlight.
            yield return Click(first);
            Assert.IsTrue(first.BoardTrain.IsHighlighted);
            yield return Click(second);
            Assert.IsTrue(second.BoardTrain.IsHighlighted);
            Assert.IsFalse(first.BoardTrain.IsHighlighted);
            // A scheduled train built here, not a spawned one, is shown in the panel; it must
            // still clear the second train's highlight.
            GameController.DetailPanel.ShowTrain(new ScheduledTrainBuilder("Os 1", new TimeSpan(9, 0, 0), Game.Railroad.RailroadDirection.East)
                .WithStop(GameController.StationRepository.GetStationByName("Central"), 1).HavingLocomotive().Build(), false);
            yield return null;
            Assert.IsFalse(second.BoardTrain.IsHighlighted);
        }
    }

    public class HudDialogTest : PlayerTest
    {
        protected override string Level => "level1";

        /// <summary>Continue on "Game Over" restarts the level, whose "Scoring" dialog then holds the clock.</summary>
        [UnityTest]
        public IEnumerator DialogOpenedByContinueHoldsTheClock()
        {
            SetupScene();
            yield return Press("ModalDialog/ContinueButton");
            GameController.ShowGameOverDialog();
            yield return Press("ModalDialog/ContinueButton");
            Assert.AreEqual("Scoring", GameController.ModalDialog.TitleText.text);
            var time = GameController.TimeController.CurrentTime;
            // The condition is never true, so this waits out the whole limit of 20 before the
            // clock is compared with the saved time.
            yield return Until(() => false, 20);
            Assert.AreEqual(time, GameController.TimeController.CurrentTime);
        }
    }
}
