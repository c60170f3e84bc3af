/*
 * Drives a select button in the automation UI. Setting Selecting switches the button between a
 * highlighted, blinking prompt text and a plain white state showing SelectedText, and the blinking
 * is handed to a Blinker that animates the name label.
 */
using Game.Board;
using Game.Hud;
using Game.Train;
using UIElements;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Automation
{
    public class SelectObject : MonoBehaviour
    {
        public string SelectingText = "Select";
        public string SelectedText = "";

        public TextMeshProUGUI Name;
        public Button Button;
        public Blinker Blinker;

        public Colors Colors;

        private bool selecting;

        public bool Selecting
        {
            get => selecting;
            set
            {
                selecting = value;
                if (selecting)
                {
                    Button.image.color = Colors.HighlightedColor;
                    Name.text = SelectingText;
                    EnsureBlinking();
                }
                else
                {
                    Button.image.color = Color.white;
                    Name.text = SelectedText;
                    EnsureNotBlinking();
                }
            }
        }

        private void Awake()
        {
            // Replaces any Colors set in the inspector with the game-wide palette, which the
            // Selecting setter reads for the highlight colour.
            Colors = GameController.Current.Colors;
            Blinker.Colorable = new ColorableText(Name, Colors);
        }

        private void EnsureBlinking()
        {
            Blinker.EnsureBlinking();    
        }

        private void EnsureNotBlinking()
        {
            Blinker.EnsureNotBlinking();
        }
    }
}
