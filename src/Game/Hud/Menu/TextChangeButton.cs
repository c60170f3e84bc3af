/*
 * Swaps a button's label for ChangeText while the pointer hovers over it, but only while the
 * button is not interactable.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Game.Hud.Menu
{
	public class TextChangeButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		public string ChangeText = "Change it";
		public TextMeshProUGUI Text;
		public Button Button;

		private string previousText;

		public void OnPointerEnter(PointerEventData eventData)
		{
			if (Button.interactable)
				return;

			previousText = Text.text;
			Text.SetText(ChangeText);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			// Null means OnPointerEnter did not swap the text, so there is nothing to restore.
			if (previousText == null)
				return;

			Text.SetText(previousText);
			previousText = null;
		}
	}
}
