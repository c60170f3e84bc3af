/*
 * Holds a single text label, whose contents callers replace through SetText.
 */
using TMPro;
using UnityEngine;

namespace Game.Hud
{
    public class TitlePanel : MonoBehaviour
    {
        public TextMeshProUGUI Text;

        public void SetText(string text) {
            Text.text = text;
        }
    }
}
