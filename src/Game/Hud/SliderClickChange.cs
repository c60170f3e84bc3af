using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Game.Hud
{
    /// <summary>
    /// Image that inverts its slider value when it is clicked.
    ///
    /// Used for day/night switcher button.
    /// </summary>
    public class SliderClickChange : MonoBehaviour, IPointerDownHandler
    {
        public Slider Slider;

        public void OnPointerDown(PointerEventData eventData)
        {
            // Flips between the ends of a 0 to 1 slider; a middle value such as 0.3 becomes 0.7.
            Slider.value = 1 - Slider.value;
        }
    }
}
