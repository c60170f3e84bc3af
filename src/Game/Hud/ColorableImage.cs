/*
 * Adapts a UI Image to UIElements.Colorable. Current color reads and writes the image directly,
 * the default is the image's color at construction, and the alternative is
 * Colors.HighlightedColor.
 */
using Game.Board;
using Game.Hud;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud
{
    public class ColorableImage : UIElements.Colorable
    {
        private readonly Image image;
        private readonly Colors Colors;

        public ColorableImage(Image image, Colors colors)
        {
            this.image = image;
            Colors = colors;
            DefaultColor = image.color;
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
