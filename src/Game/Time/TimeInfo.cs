/*
 * A Unity UI component that shows the game clock and highlights the speed button matching
 * TimeController's multiplier. Each frame, Update trims the current time to hours, minutes and
 * seconds, writes it as text, then picks the button. Each of the four highlight methods gives one
 * button the active sprite and the other three the plain one. An unrecognised multiplier shows
 * Normal. Both sprites are loaded from Resources in Awake, before any highlight is set.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Time
{
    public class TimeInfo : MonoBehaviour
    {
        
        public Image NormalButton;
        public Image FastButton;
        public Image FasterButton;
        public Image PauseButton;

        public TextMeshProUGUI TimeText;
        public TimeController TimeController;

        private System.TimeSpan startOfTime;

        private Sprite activeSprite;
        private Sprite buttonSprite;

        private void Awake()
        {
            this.activeSprite = Resources.Load<Sprite>("Sprites/button-active");
            this.buttonSprite = Resources.Load<Sprite>("Sprites/button");

            // Highlights Normal at start, but only when the Normal button is assigned.
            if (this.NormalButton != null) this.TimeNormal();
        }

        private void Update()
        {
            // Rebuilding from components drops days and fractions of a second: 1.08:15:30.5
            // becomes 08:15:30.
            var currentTime = new System.TimeSpan(
                this.TimeController.CurrentTime.Hours,
                this.TimeController.CurrentTime.Minutes,
                this.TimeController.CurrentTime.Seconds);

            this.SetTime(currentTime);

            switch (this.TimeController.TimeMultiplier)
            {
                case TimeController.PauseMultiplier:
                    this.TimePause();
                    break;
                case TimeController.TimeNormalMultiplier:
                    this.TimeNormal();
                    break;
                case TimeController.TimeFastMultiplier:
                    this.TimeFast();
                    break;
                case TimeController.TimeFasterMultiplier:
                    this.TimeFaster();
                    break;
                default:
                    this.TimeNormal();
                    break;
            }
        }

        public void SetTime(System.TimeSpan currentTimeOfDay)
        {
            // Records the first time passed in. While that time is midnight it stays zero and is
            // tried again on the next call.
            if (this.startOfTime.CompareTo(System.TimeSpan.Zero) == 0)
            {
                this.startOfTime = currentTimeOfDay;
            }    

            // Ticks become a time on the first day of DateTime, so the format prints the time of
            // day, with 08:15:30 shown as "08.15:30".
            this.TimeText.text = string.Format("{0:HH\\.mm:ss}", new System.DateTime(currentTimeOfDay.Ticks));
        }

        public void TimeNormal()
        {
            this.NormalButton.sprite = this.activeSprite;
            this.FastButton.sprite = buttonSprite;
            this.FasterButton.sprite = buttonSprite;
            this.PauseButton.sprite = buttonSprite;
        }

        public void TimeFast()
        {
            this.NormalButton.sprite = buttonSprite;
            this.FastButton.sprite = this.activeSprite;
            this.FasterButton.sprite = buttonSprite;
            this.PauseButton.sprite = buttonSprite;
        }

        public void TimeFaster()
        {
            this.NormalButton.sprite = buttonSprite;
            this.FastButton.sprite = buttonSprite;
            this.FasterButton.sprite = this.activeSprite;
            this.PauseButton.sprite = buttonSprite;
        }

        public void TimePause()
        {
            this.NormalButton.sprite = buttonSprite;
            this.FastButton.sprite = buttonSprite;
            this.FasterButton.sprite = buttonSprite;
            this.PauseButton.sprite = this.activeSprite;
        }
    }
}
