/*
 * Wraps a button's Image as a UIElements.Colorable, so current color reads and writes the image.
 * The default is the button's normal tint captured at construction, and the alternative is the
 * highlighted color from Colors.
 */
using Game.Board;
using Game.Hud;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud
{
    public class ColorableButton : UIElements.Colorable
    {
        private readonly Image image;
        private readonly Colors Colors;

        public ColorableButton(Button button, Colors colors)
        {
            image = button.GetComponent<Image>();
            Colors = colors;
            DefaultColor = button.colors.normalColor;
        }

        public Color CurrentColor
        {
            get => image.color;
            set => image.color = value;
        }

        public Color DefaultColor { get; }

        public Color AlternativeColor => Colors.HighlightedColor;
    }
}
