/*
 * Builds the research tree UI: each category fills a holder whose children alternate item, arrow,
 * item, arrow. CreateItems reuses existing children in place, destroys the surplus, instantiates
 * pairs for any items left over, and removes the last arrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Game.Hud.Menu
{
	public class ResearchPanel : MonoBehaviour
	{
		public ResearchController ResearchController;
		public ResearchPanelItem ResearchPanelItemPrefab;
		public GameObject TransitionArrow;

		public GameObject AutomationResearch;
		public GameObject ShuntingResearch;
		public GameObject TrackSpeedResearch;
		public GameObject StationResearch;
		public GameObject NotificationResearch;

		private void Awake()
		{
			CreateItems(ResearchController.ResearchCategory.Automation, AutomationResearch);
			CreateItems(ResearchController.ResearchCategory.Shunting, ShuntingResearch);
			CreateItems(ResearchController.ResearchCategory.Tracks, TrackSpeedResearch);
			CreateItems(ResearchController.ResearchCategory.Station, StationResearch);
			CreateItems(ResearchController.ResearchCategory.Notification, NotificationResearch);
		}

		private void CreateItems(ResearchController.ResearchCategory category, GameObject categoryHolder)
		{
			using (IEnumerator<ResearchController.ResearchItem> itemEnumerator = ResearchController.GetResearchItemsByCategory(category).GetEnumerator())
			{
				bool atArrow = false;
				bool destroy = false;
				// Even children are items and odd children are arrows. Each item child takes the
				// next research item, and once the items run out, that child and every later child
				// are destroyed. Unity defers Destroy to the end of the frame, so child indexes
				// stay stable through this loop and the final GetChild. For example, with 3 items
				// and 8 children, children 0, 2 and 4 are reused, arrows 1, 3 and 5 are kept, 6
				// and 7 are destroyed, and the arrow removed below is index 5.
				foreach (Transform child in categoryHolder.transform)
				{
					if (atArrow)
					{
						atArrow = false;
						if (destroy)
							Destroy(child.gameObject);
						continue;
					}
					
					if (itemEnumerator.MoveNext())
					{
						ResearchPanelItem panelItem = child.GetComponent<ResearchPanelItem>();
						// Reassigned only when the slot holds a different item.
						if (itemEnumerator.Current != null && !itemEnumerator.Current.Equals(panelItem.Item))
						{
							panelItem.Item = itemEnumerator.Current;
						}
					}
					else
					{
						Destroy(child.gameObject);
						destroy = true;
					}
					atArrow = true;
				}
				
				while (itemEnumerator.MoveNext())
				{
					NewItem(categoryHolder, itemEnumerator.Current);
				}
				
				// Drops the arrow trailing the final item, which stands before any surplus children
				// destroyed above. The category must have an item here.
				Destroy(categoryHolder.transform.GetChild(2 * ResearchController.GetResearchItemsByCategory(category).Count() - 1).gameObject);
			}
		}

		private void NewItem(GameObject parent, ResearchController.ResearchItem item)
		{
			ResearchPanelItem panelItem = Instantiate(ResearchPanelItemPrefab, parent.transform, false);
			panelItem.Item = item;
			Instantiate(TransitionArrow, parent.transform, false);
		}
	}
}
