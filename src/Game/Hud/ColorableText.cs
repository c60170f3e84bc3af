/*
 * Adapts a TextMeshPro text to UIElements.Colorable. Current color reads and writes the text's
 * color, the default is the color it had at construction, and the alternative is
 * Colors.HighlightedColor.
 */
using Game.Board;
using Game.Hud;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud
{
    public class ColorableText : UIElements.Colorable
    {
        private readonly TextMeshProUGUI text;
        private readonly Colors Colors;

        public ColorableText(TextMeshProUGUI text, Colors colors)
        {
            this.text = text;
            Colors = colors;
            DefaultColor = text.color;
        }

        public Color CurrentColor
        {
            get => text.color;
            set => text.color = value;
        }

        public Color DefaultColor { get; }

        public Color AlternativeColor => Colors.HighlightedColor;
    }
}
