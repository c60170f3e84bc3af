/*
 * One research card that redraws itself every frame from its Item: title, description, points
 * shown as text and on the slider, and a background color for its state. Its button starts
 * researching that item.
 */
using Game.Board;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud.Menu
{
	public class ResearchPanelItem : MonoBehaviour
	{
		public TextMeshProUGUI Title;
		public TextMeshProUGUI Description;
		public TextMeshProUGUI ProgressText;
		public Slider Slider;

		public Colors Colors;
		public Image Background;
		public ResearchController ResearchController;
		public ResearchController.ResearchItem Item;

		private void Awake()
		{
			// Replaces whatever was assigned in the inspector with the current GameController's
			// instances.
			Colors = GameController.Current.Colors;
			ResearchController = GameController.Current.ResearchController;
		}

		private void Update()
		{
			if (Item == null)
				return;

			Title.text = Item.Title;
			Description.text = Item.Description;
			ProgressText.text = $"{Item.Points} / {Item.PointsNeeded}";
			Slider.minValue = 0;
			Slider.maxValue = Item.PointsNeeded;
			Slider.value = Item.Points;
			// The first match wins: finished, then currently being researched, then unavailable,
			// and white otherwise.
			if (Item.IsFinished())
				Background.color = Colors.PanelCompletedColor;
			else if (ResearchController.CurrentResearch != null && ResearchController.CurrentResearch == Item)
				Background.color = Colors.PanelSelectedColor;
			else if (!ResearchController.IsAvailable(Item))
				Background.color = Colors.PanelDisabledColor;
			else 
				Background.color = Color.white;
		}

		[UsedImplicitly]
		public void ResearchButtonClicked()
		{
			ResearchController.StartResearch(Item);
		}
	}
}
