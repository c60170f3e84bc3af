/*
 * Keeps a list of train entries in sync with ItemGetter every frame, keyed by Id. New Ids get a
 * fresh TrainsPanelItem, entries whose Ids stop appearing are destroyed, and ZeroText shows while
 * the list is empty.
 */
using System.Collections.Generic;
using Game.Railroad;
using Game.Train;
using TMPro;
using UnityEngine;

namespace Game.Hud.Menu
{
	public class TrainList: MonoBehaviour
	{
		public TrainsPanelItem TrainsPanelItem;
		public GameObject Content;
		public TextMeshProUGUI ZeroText;
		private readonly Dictionary<string, TrainsPanelItem> items = new Dictionary<string, TrainsPanelItem>();

		public System.Func<IEnumerable<TrainsPanelItem.DisplayableItem>> ItemGetter;
		
		private void Update()
		{
			// Starts with every known Id; any Id the getter does not yield this frame stays in the
			// list and is removed below.
			List<string> nonUpdatedTrains = new List<string>(items.Keys);
			bool any = false;
			ItemGetter().ForEach(trainLike =>
			{
				CheckOrCreate(trainLike, Content);
				nonUpdatedTrains.Remove(trainLike.Id);
				any = true;
			});
			nonUpdatedTrains.ForEach(id =>
			{
				items[id].Clear();
				items.Remove(id);
			});
			ZeroText.gameObject.SetActive(!any);
		}

		private void CheckOrCreate(TrainsPanelItem.DisplayableItem displayable, GameObject contentPanel)
		{
			// An existing entry keeps the displayable it was created with, and later objects with
			// the same Id are ignored.
			if (items.ContainsKey(displayable.Id))
			{
				return;
			}

			TrainsPanelItem panelItem = Instantiate(TrainsPanelItem, contentPanel.transform, false);
			panelItem.Displayable = displayable;
			items[displayable.Id] = panelItem;
		}
	}
}
