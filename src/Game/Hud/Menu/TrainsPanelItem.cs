/*
 * One row in a train list. Each frame it prints the reporting number, destination and speed from
 * its DisplayableItem, and its button alternates between the item's click and double-click
 * actions.
 */
using System;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;

namespace Game.Hud.Menu
{
	public class TrainsPanelItem : MonoBehaviour
	{
		public TextMeshProUGUI ReportingNumber;
		public TextMeshProUGUI Destination;
		public TextMeshProUGUI Speed;

		public DisplayableItem Displayable;

		private SecondClickDetector secondClickDetector;

		public interface DisplayableItem
		{
			string Id { get; }
			string ReportingNumber { get; }
			string Destination { get; }
			double? CurrentSpeed { get; }
			Action OnClick { get; }
			Action OnDoubleClick { get; }
		}

		private class SecondClickDetector
		{
			private DisplayableItem lastClicked;
			private float lastClick;

			public void ButtonClicked(DisplayableItem clicked)
			{
				// Compares by reference. Each row has its own detector and TrainList sets
				// Displayable once, so clicks alternate: odd clicks run OnClick and even clicks
				// run OnDoubleClick, with no time limit.
				if (lastClicked == null || lastClicked != clicked)
				{
					clicked.OnClick();
					lastClicked = clicked;
				}
				else
				{
					clicked.OnDoubleClick();
					lastClicked = null;
				}
			}
		}

		private void Awake()
		{
			secondClickDetector = new SecondClickDetector();
		}

		private void Update()
		{
			ReportingNumber.text = Displayable.ReportingNumber;
			// Treats CurrentSpeed as metres per second, so 25 times 3.6 prints "90 kmph"; a null
			// speed prints nothing.
			Speed.text = Displayable.CurrentSpeed == null ? "" : $"{Displayable.CurrentSpeed * 3.6:0} kmph";
			Destination.text = Displayable.Destination == null ? "" : $"to {Displayable.Destination}";
		}

		public void Clear() => Destroy(gameObject);

		[UsedImplicitly]
		public void OnClick() => secondClickDetector.ButtonClicked(Displayable);
	}
}
