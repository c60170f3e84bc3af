#nullable enable
using System;
using UnityEngine;

namespace Game.Time
{
    public class TimeController : MonoBehaviour
    {
        public const int PauseMultiplier = 0;
        public const int TimeNormalMultiplier = 1;
        public const int TimeFastMultiplier = 5;
        public const int TimeFasterMultiplier = 25;

        public GameController GameController;
        public TimeSpan CurrentTime { get; private set; }

        private int timeMultiplier = TimeNormalMultiplier;
        private int previousMultiplier;

        // indicates whether time is on PAUSE
        private bool paused = false;

        /// <summary>
        /// Two separate off-switches: the paused flag, and any game mode other than Routing.
        /// Either one yields 0 without touching the stored multiplier, so that speed comes back
        /// when both clear.
        /// </summary>
        public int TimeMultiplier => !this.paused && this.GameController.CurrentGameMode == GameController.GameMode.Routing
            ? this.timeMultiplier
            : PauseMultiplier;

        public float TimeDelta => this.TimeMultiplier * UnityEngine.Time.deltaTime;

        /// <summary>
        /// Each frame adds the scaled delta, truncated to whole milliseconds. At deltaTime 0.0167
        /// and multiplier 1, that is 16.7 ms, and only 16 ms is added.
        /// </summary>
        private void Update()
        {
            this.CurrentTime = this.CurrentTime.Add(
                new TimeSpan(0, 0, 0, 0, (int)(this.TimeDelta * 1000)));
        }

        [Serializable]
        public class SavedTimeController
        {
            /// <summary>
            /// Only the clock value is saved. Speed, pause state and previous multiplier are not
            /// restored by Load.
            /// </summary>
            private readonly TimeSpan currentTimeOfDay;

            public SavedTimeController(TimeController timeController)
            {
                this.currentTimeOfDay = timeController.CurrentTime;
            }

            public void Load(TimeController timeController)
            {
                timeController.CurrentTime = this.currentTimeOfDay;
            }
        }

        public  void ResetTime()
        {
            // One second before 8:00.
            this.CurrentTime = new TimeSpan(7, 59, 59);
        }

        /// <summary>
        /// Going back uses previousMultiplier, the running speed that TimeZero stopped.
        /// </summary>
        public  void ToggleTimeZero()
        {
            if (this.timeMultiplier == PauseMultiplier)
            {
                this.timeMultiplier = previousMultiplier;
            }
            else
            {
                this.TimeZero();
            }
        }

        public void TimeZero()
        {
            // While paused, the speed setters do nothing, so speed cannot be changed behind a
            // pause. A stopped clock keeps the speed it was stopped from.
            if (this.paused || this.timeMultiplier == PauseMultiplier) return;
            this.previousMultiplier = this.timeMultiplier;
            this.timeMultiplier = PauseMultiplier;
        }

        public void TimeNormal()
        {
            if (this.paused) return;
            this.timeMultiplier = TimeNormalMultiplier;
        }

        public void TimeFast()
        {
            if (this.paused) return;
            this.timeMultiplier = TimeFastMultiplier;
        }

        public void TimeFaster()
        {
            if (this.paused) return;
            this.timeMultiplier = TimeFasterMultiplier;
        }

        public void PauseTime() {
            this.paused = true;
        }

        public void ResumeTime()
        {
            this.paused = false;
        }

        /// <summary>
        /// Cycles normal -&gt; fast -&gt; faster -&gt; normal. A zero multiplier also falls to
        /// normal.
        /// </summary>
        public  void CycleTimeSpeed()
        {
            if (this.paused) return;
            if (this.timeMultiplier == TimeNormalMultiplier)
            {
                this.TimeFast();
            }
            else if (this.timeMultiplier == TimeFastMultiplier)
            {
                this.TimeFaster();
            }
            else
            {
                this.TimeNormal();
            }
        }

        /// <summary>
        /// Examples:
        /// 7:00 +  0 min = 7:01
        /// 7:02 + -5 min = 6:58
        /// </summary>
        public static TimeSpan CeilToNextMinute(TimeSpan baseTime, TimeSpan offset)
        {
            TimeSpan time = (baseTime + offset);
            // Always adds a minute and drops seconds, even on an exact minute. Days are dropped
            // too: 1 day 2:03 gives 2:04.
            return new TimeSpan(time.Hours, time.Minutes + 1, 0);
        }
    }
}
