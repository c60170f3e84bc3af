/*
 * Feeds three TrainLists with live queries over the TrainController: trains held at a semaphore,
 * trains queued to enter, and trains standing at their first scheduled station. Each query wraps
 * its results in a DisplayableItem that formats them and routes clicks to the DetailPanel and
 * CameraController.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using UnityEngine;

namespace Game.Hud.Menu
{
	public class TrainsPanel : MonoBehaviour
	{
		public TrainController TrainController;
		public CameraController CameraController;

		public DetailPanel DetailPanel;

		public TrainList AtSemaphoreList;
		public TrainList WaitingToEnterList;
		public TrainList JustArrivedList;
		
		/// <summary>
		/// Held by a semaphore, with a next station to show as the destination, and not ad hoc.
		/// </summary>
		private IEnumerable<TrainsPanelItem.DisplayableItem> AtSemaphore =>
			TrainController.Trains.Where(train =>
				train.StopReasons.Contains(StopReason.Semaphore) && train.NextStation() != null && !train.AdHoc).Select(train => new DisplayableTrain(train, this));
		/// <summary>
		/// One entry per first station, so only the first queued train of each group is listed.
		/// </summary>
		private IEnumerable<TrainsPanelItem.DisplayableItem> WaitingToEnter =>
			TrainController.WaitingToEnter.GroupBy(train => train.FirstStation).Select(trains => new DisplayableScheduledTrain(trains.First(), this));

		
		/// <summary>
		/// Head is on a track of the first visit's station, and there is either no stop record yet
		/// or the first stop has not departed; Any() guards First() against an empty schedule.
		/// </summary>
		private IEnumerable<TrainsPanelItem.DisplayableItem> JustArrived =>
			TrainController.Trains.Where(train =>
				train.Schedule.Visits.Any() && train.Head is Track track && track.Station == train.Schedule.Visits.First().Station && (train.Stops.FirstOrDefault() == null || !train.Stops.First().Departed)).Select(train => new DisplayableTrain(train, this));

		private void Awake()
		{
			// Lambdas rather than results, so each list re-runs its query on every Update.
			AtSemaphoreList.ItemGetter = () => AtSemaphore;
			WaitingToEnterList.ItemGetter = () => WaitingToEnter;
			JustArrivedList.ItemGetter = () => JustArrived;
		}

		private class DisplayableTrain : TrainsPanelItem.DisplayableItem
		{
			private readonly Train.Train train;
			private readonly TrainsPanel panel;

			public DisplayableTrain(Train.Train train, TrainsPanel panel)
			{
				this.train = train;
				this.panel = panel;
			}

			/// <summary>
			/// The train's Uuid stays the same across frames, so TrainList keeps reusing the entry
			/// created for the first wrapper.
			/// </summary>
			public string Id => train.Uuid;
			public string ReportingNumber => train.Schedule.ReportingNumber;
			public string Destination => train.NextStation().Station.Name;
			public double? CurrentSpeed => train.CurrentSpeed;
			public Action OnClick => () => panel.DetailPanel.ShowTrain(train);
			public Action OnDoubleClick => () =>
			{
				OnClick();
				panel.CameraController.FocusCameraToObjects(train.OccupiedNodes);
			};
		}
		
		private class DisplayableScheduledTrain : TrainsPanelItem.DisplayableItem
		{
			private readonly ScheduledTrain scheduledTrain;
			private readonly TrainsPanel panel;

			public DisplayableScheduledTrain(ScheduledTrain scheduledTrain, TrainsPanel panel)
			{
				this.scheduledTrain = scheduledTrain;
				this.panel = panel;
			}

			public string Id => scheduledTrain.Uuid;
			public string ReportingNumber => scheduledTrain.ReportingNumber;
			public string Destination => scheduledTrain.FirstStation.Name;
			public double? CurrentSpeed => null;
			public Action OnClick => () => panel.DetailPanel.ShowStation(scheduledTrain.FirstStation);
			public Action OnDoubleClick => () =>
			{
				OnClick();
				// Focuses the camera on the station's tracks, keeping only those that are Nodes.
				panel.CameraController.FocusCameraToObjects(scheduledTrain.FirstStation.Tracks.Values.OfType<Node>().ToList());
			};
		}
	}
}
