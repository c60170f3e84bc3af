/*
 * Sends gameplay analytics through Unity's AnalyticsEvent API in response to game events received
 * from EventManager. Starting a level records its name and scoring model and schedules periodic
 * status reports, which Update sends every EVENT_PERIOD of game time until the level completes or
 * fails. The first train detach and the first train attach are each reported once. Events are only
 * sent outside debug builds. SavedAnalyticsController copies the tracking state in and out so that
 * a save can be loaded without losing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contract;
using Game.Level;
using Game.Schedule;
using Game.Score;
using Game.Time;
using UnityEngine;
using UnityEngine.Analytics;
using UnityEngine.Events;

namespace Game
{
    public class AnalyticsController : MonoBehaviour
    {
        /// <summary>
        /// Game time between two periodic status reports.
        /// </summary>
        private static readonly TimeSpan EVENT_PERIOD = TimeSpan.FromMinutes(10);
        public TimeController TimeController;
        public CryptoCurrencyWallet Wallet;
        public ContractController ContractController;
        public DecreasingScore DecreasingScore;
        /// <summary>
        /// Null while no level is running; Update sends nothing in that state.
        /// </summary>
        private string currentLevel = null;
        private ScoringModel currentLevelScoringModel;
        private bool locomotiveDetached = false;
        private bool trainsMerged = false;

        private TimeSpan nextStatusEvent;
        /// <summary>
        /// Builds a new dictionary on every read, so callers can add keys to it. Seconds are
        /// dropped, so 1 day 03:25:48 is reported as 1.03:25:00.
        /// </summary>
        private Dictionary<string, object> EventData
        {
            get
            {
                var currentTime = TimeController.CurrentTime;
                // Don't send seconds
                var time = new TimeSpan(currentTime.Days, currentTime.Hours, currentTime.Minutes, 0);
                return new Dictionary<string, object>()
                {
                    {"gametime", time}
                };
            }
        }

        /// <summary>
        /// Keeps debug builds from sending anything; state is still tracked in them.
        /// </summary>
        private static bool SendEvents
        {
            get { return !Debug.isDebugBuild; }
        }

        private void Awake()
        {
            EventManager.StartListening("trainDetached", TrainDetached);
            EventManager.StartListening("trainAttached", TrainAttached);

            EventManager.StartListening("LevelStarted", LevelStarted);
            EventManager.StartListening("LevelCompleted", LevelCompleted);
            EventManager.StartListening("LevelFailed", LevelFailed);
        }

        /// <summary>
        /// The next report time moves forward by only one period per frame. If game time jumps 35
        /// minutes past it, the missed reports go out on the following frames, one per frame, until
        /// nextStatusEvent passes the current time again.
        /// </summary>
        void Update()
        {
            if (currentLevel == null)
            {
                return;
            }
            if (TimeController.CurrentTime < nextStatusEvent)
            {
                return;
            }

            nextStatusEvent += EVENT_PERIOD;
            var myEventData = EventData;
            // Money is only meaningful for levels scored by economy.
            if (currentLevelScoringModel == ScoringModel.ECONOMY)
            {
                myEventData["money"] = Wallet.MoneyAmount;
            }
            myEventData["contracts.trial"]
                = ContractController.Contracts.Count(contract => contract.Status == ContractStatus.TRIAL);
            myEventData["contracts.active"]
                = ContractController.Contracts.Count(contract => contract.Status == ContractStatus.ACTIVE);
            myEventData["contracts.rejected"]
                = ContractController.Contracts.Count(contract => contract.Status == ContractStatus.REJECTED);

            if (SendEvents)
            {
                // Each status report is sent as a LevelUp event that carries the level name and
                // the counts collected above.
                AnalyticsEvent.LevelUp(
                    currentLevel, myEventData
                );
            }
        }

        /// <summary>
        /// Unsubscribes on the first call. The flag is also saved and loaded, and it stops a resend
        /// after a load, when Awake has subscribed again.
        /// </summary>
        private void TrainDetached(object[] args)
        {
            EventManager.StopListening("trainDetached", TrainDetached);
            if (locomotiveDetached) return;

            if (SendEvents)
            {
                AnalyticsEvent.FirstInteraction(
                    "trainDetached", EventData
                );
            }
            locomotiveDetached = true;
        }
        private void TrainAttached(object[] args)
        {
            EventManager.StopListening("trainAttached", TrainAttached);
            if (trainsMerged) return;

            if (SendEvents)
            {
                AnalyticsEvent.FirstInteraction(
                    "trainAttached", EventData
                );
            }
            trainsMerged = true;
        }

        /// <summary>
        /// Expects args[0] to be the LevelDefinition that started.
        /// </summary>
        private void LevelStarted(object[] args)
        {
            var level = (LevelDefinition) args[0];
            currentLevel = level.Name;
            currentLevelScoringModel = level.ScoringModel;
            if (SendEvents)
            {
                AnalyticsEvent.LevelStart(currentLevel);
            }

            // The first status report is due one period after the start, not immediately.
            nextStatusEvent = TimeController.CurrentTime + EVENT_PERIOD;
        }

        private void LevelCompleted(object[] args)
        {
            var eventData = new Dictionary<string, object>();
            // The score is only attached for economy-scored levels, so the event data may be
            // empty.
            if (currentLevelScoringModel == ScoringModel.ECONOMY)
            {
                eventData.Add("score", DecreasingScore.Score);
            }
            if (SendEvents)
            {
                AnalyticsEvent.LevelComplete(currentLevel, eventData);
            }
            // Clearing the level stops further status reports from Update.
            currentLevel = null;
        }

        private void LevelFailed(object[] args)
        {
            if (SendEvents)
            {
                AnalyticsEvent.LevelFail(currentLevel);
            }
            currentLevel = null;
        }

        /// <summary>
        /// A serializable snapshot of the controller's private tracking state. The constructor
        /// captures the state and Load writes it back; the Inspector references are not included.
        /// </summary>
        [Serializable]
        public class SavedAnalyticsController
        {
            private readonly string currentLevel;
            private readonly bool locomotiveDetached;
            private readonly ScoringModel currentLevelScoringModel;
            private readonly bool trainsMerged;
            private readonly TimeSpan nextStatusEvent;

            public SavedAnalyticsController(AnalyticsController analyticsController)
            {
                currentLevel = analyticsController.currentLevel;
                currentLevelScoringModel = analyticsController.currentLevelScoringModel;
                locomotiveDetached = analyticsController.locomotiveDetached;
                trainsMerged = analyticsController.trainsMerged;
                nextStatusEvent = analyticsController.nextStatusEvent;
            }

            public void Load(AnalyticsController analyticsController)
            {
                analyticsController.currentLevel = currentLevel;
                analyticsController.currentLevelScoringModel = currentLevelScoringModel;
                analyticsController.locomotiveDetached = locomotiveDetached;
                analyticsController.trainsMerged = trainsMerged;
                analyticsController.nextStatusEvent = nextStatusEvent;
            }
        }
    }
}
