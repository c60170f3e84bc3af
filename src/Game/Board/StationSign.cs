/*
 * Clickable UI sign for a station. It shows the station's name, turns grey when disabled, blinks
 * while the station has waiting trains, and reports clicks to the input controller. It implements
 * Colorable, so its Blinker can switch the text and image between the default and occupied colors.
 */
using System.Linq;
using Game.Railroad;
using Game.Schedule;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UIElements;

namespace Game.Board
{
    public class StationSign : MonoBehaviour, Colorable
    {
        public TextMeshProUGUI Text;
        public Image SpriteRenderer;
        public Blinker Blinker;
        private Colors colors;
        bool signEnabled = false;
        public bool SignEnabled
        {
            get { return signEnabled; }
            set
            {
                signEnabled = value;
                // The text follows DefaultColor, which is grey while disabled; the image is tinted
                // white or grey.
                Text.color = DefaultColor;
                SpriteRenderer.color = signEnabled ? Color.white : Color.grey;
            }
        }

        public Color DefaultColor => signEnabled ? colors.DefaultColor : Color.grey;

        public Color CurrentColor
        {
            get => Text.color;
            set
            {
                Text.color = value;
                SpriteRenderer.color = value;
            }
        }

        public Color AlternativeColor => colors.OccupiedColor;

        private Station station;

        public void InitStationSign(Station station)
        {
            this.station = station;
        }

        public void Awake()
        {
            // GameController.Current must exist when the sign wakes.
            this.colors = GameController.Current.Colors;
            Blinker.Colorable = this;
        }

        private void Update()
        {
            // A sign not yet tied to a station through InitStationSign does nothing.
            if (station == null) return;

            if (station.WaitingTrains.Any())
                Blinker.EnsureBlinking();
            else
                Blinker.EnsureNotBlinking();
        }

        public void SetName(string stationName)
        {
            if (this.Text != null) this.Text.text = stationName;
        }

        public void Clear()
        {
            // Destroys only the text component; the sign's GameObject remains.
            Destroy(Text);
        }

        [UsedImplicitly]
        public void StationSignClicked()
        {
            GameController.Current.InputController.StationSignClicked(station);
        }
    }
}
