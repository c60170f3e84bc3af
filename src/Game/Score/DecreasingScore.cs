/*
 * Keeps a score that only falls: delays, wrong platforms, missed stops and elapsed play time each
 * take points, and the score never drops below zero. Enable subscribes to train events and Disable
 * removes them. UpdateRealTime has to be called from outside with the current play time for time
 * to be charged. IsGameOver reports a zero score while scoring is on, and Resume combines the
 * panel's summary with the total time charge.
 */
using Game.Hud;
using Game.Schedule;
using UnityEngine;
using System;
using Game.Railroad;

namespace Game.Score
{
	using Train = Game.Train.Train;

	public class DecreasingScore : MonoBehaviour
	{
		public string Resume => "Score overview:\n" + ScoreInfo.Resume + $"\nTime: -{penalizationFromTime}\n";
		private const int SecondsForPoint = 30;

		public int Score { get; private set; }
		public ScoreInfo ScoreInfo;

		/// <summary>
		/// Total points charged for time; it counts the full amount even when clamping at zero
		/// takes fewer from Score.
		/// </summary>
		private int penalizationFromTime;
		private int lastTimeInSeconds;
		private bool scoringEnabled;

		public void InitScore(int score, int initialTime)
		{
			Score = score;
			ScoreInfo.ClearMessages();
			lastTimeInSeconds = initialTime;
			UpdateText();
		}

		public void Enable()
		{
			// Calling Disable first keeps a repeated Enable from subscribing twice.
			Disable();
			scoringEnabled = true;
			ScoreInfo.Enable();
			EventManager.StartListening("trainStopped", TrainStopped);
			EventManager.StartListening("trainDisposed", TrainDisposed);
		}

		public void Disable()
		{
			scoringEnabled = false;
			ScoreInfo.Disable();
			EventManager.StopListening("trainStopped", TrainStopped);
			EventManager.StopListening("trainDisposed", TrainDisposed);
		}

		private void TrainDisposed(object[] args)
		{
			var train = (Train)args[0];
			if (!scoringEnabled)
			{
				return;
			}
			if (train.Schedule.IsPrototype)
			{
				return;
			}
			if (train.NextStation() != null)
			{
				// A missed stop costs 30 points, the same number as SecondsForPoint.
				var penalty = SecondsForPoint;
				NewMessage(train, $"{train.Schedule.ReportingNumber}: -{penalty} " +
				                  $"for missing {train.NextStation().Station.Name}");
				Minus(penalty);
				UpdateText();
			}
		}

		private void UpdateText()
		{
			ScoreInfo.Text = $"Score: {Score}";
		}

		public void TrainStopped(object[] args)
		{
			var train = (Train)args[0];
			if (!scoringEnabled)
			{
				return;
			}
			if (train.Schedule.IsPrototype)
			{
				return;
			}
			var scheduledStop = train.LastStationBySchedule();
			if (scheduledStop == null)
			{
				return;
			}
			UpdateScore(train, train.LastStation, scheduledStop);
		}

		private void UpdateScore(Train train, StationVisit actualStop, StationVisit scheduledStop)
		{

			// Each minute late costs one point and also clears AllVisitsOnTime.
			var delayPenalty = ComputeDelayPenalty(train, actualStop, scheduledStop);
			if (delayPenalty > 0) {
				NewMessage(train, $"{train.Schedule.ReportingNumber}: -{delayPenalty} " +
				                  $"for delay in {actualStop.Station.Name}");
				train.AllVisitsOnTime = false;
			}
			var badPlatformPenalty = ComputeBadPlatformPenalty(train, actualStop, scheduledStop);
			if (badPlatformPenalty > 0)
			{
				NewMessage(train, $"{train.Schedule.ReportingNumber}: -{badPlatformPenalty} " +
				                  $"for bad platform in {actualStop.Station.Name}");
			}
			var penalty = delayPenalty + badPlatformPenalty;
			if (penalty > 0)
			{
				Minus(penalty);
				UpdateText();
			}
		}

		private void NewMessage(Train train, string message)
		{
			ScoreInfo.DisplayAndAddMessage(train, message);
		}

		private void Minus(int subtrahend)
		{
			// Clamps at zero: a score of 5 minus 8 leaves 0.
			Score = Math.Max(0, Score - subtrahend);
		}

		private static int ComputeBadPlatformPenalty(Train train, StationVisit actualStop, StationVisit scheduledStop)
		{
			if (actualStop.Track.EqualsByName(scheduledStop.Track)
				|| scheduledStop.NonStop
				|| scheduledStop.Terminus)
			{
				return 0;
			}
			Debug.Log("Bad platform for train " + train.Schedule.ReportingNumber);
			// A wrong platform costs a flat 1 point.
			return 1;
		}

		private static int ComputeDelayPenalty(Train train, StationVisit actualStop, StationVisit scheduledStop)
		{			
			// Minutes late, truncated: 90 s late gives 1 and an early arrival gives 0.
			var differenceInMinutes = (int)(actualStop.From.Subtract(scheduledStop.From).TotalSeconds / 60.0);
			Debug.Log("Difference in minutes for train " + train.Schedule.ReportingNumber + " [" + actualStop.Station.Name + "]:" + differenceInMinutes);
			if (differenceInMinutes > 0)
			{
				return (differenceInMinutes);
			}
			return 0;
		}

		/// <summary>
		/// One point per 30 s of play. lastTimeInSeconds advances only when at least one point is
		/// charged, and only by the charged 30-second windows, so the leftover seconds carry into
		/// the next call. For example, going from 0 to 75 charges 2 points and sets the last time
		/// to 60, which keeps the 15 s remainder.
		/// </summary>
		public void UpdateRealTime(int timeInSeconds)
		{
			if (!scoringEnabled)
			{
				return;
			}
			// A clock that went backwards gives zero or a negative count, so nothing is charged.
			// Time that passed while scoring was off is charged on the next enabled call unless
			// InitScore resets the base.
			var passedTime = (timeInSeconds - lastTimeInSeconds) / SecondsForPoint;
			if (passedTime > 0)
			{
				penalizationFromTime += passedTime;
				Minus(passedTime);
				UpdateText();
				lastTimeInSeconds += passedTime * SecondsForPoint;
				// The message is not tied to any train.
				ScoreInfo.DisplayMessage(null, $"-{passedTime} for time played");
			}
		}

		public bool IsGameOver()
		{
			// Minus clamps at zero, so this means the score has reached 0.
			return scoringEnabled && Score <= 0;
		}
	}
}
