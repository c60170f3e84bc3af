/*
 * Labels a timeline row with its track number; for an inactive track it recolors the first Image
 * on the line with DefaultColor and the number with PossibleBuildColor, while active tracks keep
 * the prefab's colors.
 */
using System.Linq;
using Game.Board;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud.StationDetail
{
    public class TimelinePlatform : MonoBehaviour
    {
        public TextMeshProUGUI PlatformNumber;
        public RectTransform PlatformLine;

        public void Init(int trackNr, bool active)
        {
            PlatformNumber.text = trackNr.ToString();

            if (active) 
                return;
            
            Colors colors = GameController.Current.Colors;
            PlatformLine.GetComponents<Component>().OfType<Image>().First().color = colors.DefaultColor;
            PlatformNumber.color = colors.PossibleBuildColor;
        }
    }
}
