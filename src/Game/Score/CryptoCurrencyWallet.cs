/*
 * Keeps the player's money and experience points and shows them on the score panel. Enable
 * subscribes to train, contract and switch events, whose handlers pay rewards and charge
 * penalties. Disable removes most of these handlers and turns the economy off. Purchase methods
 * price items from fixed unit costs, but the balance check and every change to MoneyAmount happen
 * only while the economy is on, so in the other mode buying is free and the balance stays the
 * same. Reward and penalty messages float above the train through a coroutine that spaces them in
 * time.
 */
using Game.Contract;
using Game.Hud;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using static Game.Board.ScrollText;

namespace Game.Score
{
	public class CryptoCurrencyWallet : MonoBehaviour
	{
		public ScoreInfo ScoreInfo;
		public ResearchController ResearchController;
		public Game.Board.ScrollText ScrollTextPrefab;

		/// <summary>
		/// Serializable snapshot of money, points and the economy flag; Load writes them back and
		/// redraws the text.
		/// </summary>
		[Serializable]
		public class SavedWallet
		{
			private readonly int moneyAmount;
			private readonly int experiencePoints;
			private readonly bool economyEnabled;

			public SavedWallet(CryptoCurrencyWallet wallet)
			{
				moneyAmount = wallet.MoneyAmount;
				experiencePoints = wallet.experiencePoints;
				economyEnabled = wallet.economyEnabled;
			}

			public void Load(CryptoCurrencyWallet wallet)
			{
				wallet.MoneyAmount = moneyAmount;
				wallet.experiencePoints = experiencePoints;
				wallet.economyEnabled = economyEnabled;
				wallet.UpdateText();
			}
		}

		private const int ConnectionBuyUnitPrice = 4000;
		
		public const int TrackBuyUnitPrice = 1000;
		
		public const int SemaphoreManualBuyUnitPrice = 2000;
		public const int SemaphoreAutoBuyUnitPrice = 10000;
		public const int SemaphoreShuntingBuyUnitPrice = 1000;

		private int experiencePoints;

		private bool economyEnabled;

		public int MoneyAmount { get; private set; }

		public void InitWallet(int initialAmount)
		{
			MoneyAmount = initialAmount;
			ScoreInfo.ClearMessages();
			UpdateText();
		}

		public void Enable()
		{
			// Calling Disable first removes earlier subscriptions so a repeated Enable does not
			// add handlers twice. Disable leaves RunThrough subscribed, so that handler is removed
			// separately here.
			Disable();
			EventManager.StopListening("RunThrough", RunThrough);
			economyEnabled = true;
			ScoreInfo.Enable();
			EventManager.StartListening("trainStopped", TrainStopped);
			EventManager.StartListening("trainAtTerminus", TrainScheduleFinished);
			EventManager.StartListening("trainDisposed", TrainDisposed);
			EventManager.StartListening("ActiveContractRejected", ActiveContractRejected);
			EventManager.StartListening("RunThrough", RunThrough);
		}

		public void Disable()
		{
			// RunThrough stays subscribed, but its charge has no effect once the economy is off.
			economyEnabled = false;
			ScoreInfo.Disable();
			EventManager.StopListening("trainStopped", TrainStopped);
			EventManager.StopListening("trainAtTerminus", TrainScheduleFinished);
			EventManager.StopListening("trainDisposed", TrainDisposed);
			EventManager.StopListening("ActiveContractRejected", ActiveContractRejected);
		}

		public bool BuyStation(int boughtStationCount)
		{
			var stationCost = NextStationCost(boughtStationCount);
			// Funds are checked only while the economy is on; otherwise Minus does nothing and the
			// station is free.
			if (economyEnabled && MoneyAmount < stationCost)
			{
				return false;
			}
			Minus(stationCost);
			return true;
		}

		public static int NextStationCost(int boughtStationCount) {
			// Grows with the number already bought: the first station (0 bought) costs 0 and the
			// fourth (3 bought) costs 1500.
			return 500 * boughtStationCount;
		}

		public bool BuyAutoBlock(AutoBlock autoBlock)
		{
			var price = ConnectionBuyPrice(autoBlock);
			if (economyEnabled && MoneyAmount < price)
			{
				return false;
			}
			Minus(price);
			return true;
		}

		public static int ConnectionBuyPrice(Connection connection) {
			// 4000 per 100000 length units, rounded up to the next hundred. Length 1010 gives
			// 40.4, which rounds up to 41 for a price of 4100; a 3-block AutoBlock of length 3000
			// costs 12000.
			float maxPrice = ConnectionBuyUnitPrice * connection.Length / 100000.0f;
			return (int)(Math.Ceiling(maxPrice) * 100);
		}

		public static int ConnectionUpgradePrice(Connection connection) {
			return 0;
		}

		public bool UpgradeConnection(Connection connection)
		{
			var price = ConnectionUpgradePrice(connection);
			// The upgrade price is 0, so this fails only when the economy is on and penalties have
			// taken the balance below zero.
			if (economyEnabled && MoneyAmount < price)
			{
				return false;
			}
			Minus(price);
			return true;
		}

		public bool CanBuyTracks(int tracksCount) {
			// A check only: BuyTracks itself charges without testing funds.
			return !economyEnabled || !(MoneyAmount < tracksCount * TrackBuyUnitPrice);
		}

		public int BuyTracks(int trackCount)
		{
			var price = TrackBuyUnitPrice * trackCount;
			Minus(price);
			// Returns the computed price even when the economy is off and nothing was charged.
			return price;
		}

		public int BulldozeTracks(int trackCount)
		{
			var price = TrackBuyUnitPrice * trackCount;
			// Bulldozing refunds the full purchase price.
			Plus(price);
			return price;
		}

		public bool CanBuySemaphore(Semaphore.SemaphoreType semaphoreType) {
			return !economyEnabled || !(MoneyAmount < SemaphorePrice(semaphoreType));
		}

		public int BuySemaphore(Semaphore.SemaphoreType semaphoreType)
		{
			var price = SemaphorePrice(semaphoreType);

			Minus(price);
			return price;
		}

		public int BulldozeSemaphore(Semaphore.SemaphoreType semaphoreType)
		{
			var price = SemaphorePrice(semaphoreType);

			Plus(price);
			return price;
		}

		private int SemaphorePrice(Semaphore.SemaphoreType semaphoreType) {
			switch (semaphoreType) {
				case Semaphore.SemaphoreType.Manual:
					return SemaphoreManualBuyUnitPrice;
				case Semaphore.SemaphoreType.Auto:
					return SemaphoreAutoBuyUnitPrice;
				case Semaphore.SemaphoreType.Shunting:
					return SemaphoreShuntingBuyUnitPrice;
			}
			// Any type not listed falls back to the manual price.
			return SemaphoreManualBuyUnitPrice;
		}

		private void TrainScheduleFinished(object[] args) {
			var train = (Train.Train) args[0];
			// Ignored when the economy is off, when there is no contract, or for prototype
			// schedules.
			if (!IsEligible(train)) {
				return;
			}
			PayForFinishedTrain(train);
			// Points and research progress come only for trains with no delayed stop. TrainStopped
			// clears AllVisitsOnTime on a delay, while a wrong platform alone does not.
			if (train.AllVisitsOnTime) {
				experiencePoints += 1;
				ResearchController.Advance();
				UpdateText();
			}
		}

		public void PayForFinishedTrain(Train.Train train)
		{
			// No eligibility check here; Plus ignores the reward while the economy is off, though
			// the message still shows.
			var reward = train.Schedule.Contract.PaymentPerTrain;
			StartCoroutine(NewMessage(train, $"Complete: +{reward}"));
			Plus(reward);
		}

		private void TrainDisposed(object[] args)
		{
			var train = (Train.Train)args[0];
			// A train with no station left finished its run and costs nothing; otherwise its next
			// station counts as missed.
			if (train.NextStation() == null)
			{
				return;
			}
			if (train.Schedule == null || train.Schedule.IsPrototype || train.Schedule.Contract == null)
			{
				return;
			}
			var penalty = train.Schedule.Contract.MissedStopPenalization;
			StartCoroutine(NewMessage(train, $"Missed: -{penalty} ({train.NextStation().Station.Name})"));
			Minus(penalty);
		}

		private void UpdateText()
		{
			// n0 prints thousands separators and no decimals.
			ScoreInfo.Text = $"Money: {MoneyAmount:n0}\tPoints: {experiencePoints:n0}";
		}

		private void TrainStopped(object[] args)
		{
			var train = (Train.Train)args[0];
			if (!IsEligible(train))
			{
				return;
			}

			// Nothing is scored when the train has no scheduled visit to compare with.
			var scheduledStop = train.LastStationBySchedule();
			if (scheduledStop == null)
			{
				return;
			}
			var actualStop = train.LastStation;
			var delayPenalty = ComputeDelayPenalty(train, actualStop, scheduledStop);
			if (delayPenalty > 0) {
				StartCoroutine(NewMessage(train, $"Delay: -{delayPenalty}"));
				train.AllVisitsOnTime = false;
			}
			var badPlatformPenalty = ComputeBadPlatformPenalty(train, actualStop, scheduledStop);
			if (badPlatformPenalty > 0)
			{
				StartCoroutine(NewMessage(train, $"Bad platform: -{badPlatformPenalty}"));
			}
			// Both penalties are charged in a single Minus call.
			var penalty = delayPenalty + badPlatformPenalty;
			
			if (penalty > 0) {
				Minus(penalty);
			}
		}

		private bool IsEligible(Train.Train train) {
			if (!economyEnabled) {
				return false;
			}
			if (train.Schedule.Contract == null)
			{
				return false;
			}
			return !train.Schedule.IsPrototype;
		}

		private void ActiveContractRejected(object[] args) {
			var contract = (Contract.Contract)args[0];
			// Rejecting an active contract costs its penalization, subject only to the economy
			// flag inside Minus.
			Minus(contract.RejectPenalization);
		}

		/// <summary>
		/// Spaces floating messages for the same train at least 1.5 s apart. When messages come
		/// close together, the next one takes the slot 1.5 s after the train's last reserved one.
		/// </summary>
		private IEnumerator NewMessage(Train.Train train, string message)
		{
			// Example: with the last slot at 10.0 and now at 10.5, the slot moves to 11.5 and the
			// coroutine waits 1.0 s.
			var timeNow = UnityEngine.Time.fixedUnscaledTime;
			if (train.LastMessageTime + 1.5f > timeNow) {
				train.LastMessageTime += 1.5f;
				yield return new WaitForSeconds(train.LastMessageTime - timeNow);
			} else {
				train.LastMessageTime = timeNow;
			}
			// Drawn at the train's first occupied node; with no node or no board node, nothing is
			// shown.
			var firstNode = train.OccupiedNodes.FirstOrDefault();
			if (firstNode != null && firstNode.GetBoardNode() != null)
			{
				ShowText(ScrollTextPrefab, message, firstNode.GetBoardNode().GetPosition(), true);
			}
			yield return null;
		}

		public void Plus(int addend)
		{
			if (!economyEnabled) {
				return;
			}
			MoneyAmount += addend;
			UpdateText();
		}

		private void Minus(int subtrahend)
		{
			if (!economyEnabled) {
				return;
			}
			// Money has no floor, so penalties can take it below zero.
			MoneyAmount -= subtrahend;
			UpdateText();
		}

		private void RunThrough(object[] args)
		{
			// Charged only while the economy is on, but the text appears either way.
			Minus(500);
			var sw = (Switch) args[0];
			ShowText(ScrollTextPrefab, "Run through (-500)", sw.GetBoardNode().GetPosition());
		}

		private static int ComputeBadPlatformPenalty(Train.Train train, StationVisit actualStop, StationVisit scheduledStop)
		{
			// No penalty when the track names match, or for non-stop and terminus visits.
			if (actualStop.Track.EqualsByName(scheduledStop.Track)
				|| scheduledStop.NonStop
				|| scheduledStop.Terminus)
			{
				return 0;
			}
			Debug.Log("Bad platform for train " + train.Schedule.ReportingNumber);
			return train.Schedule.Contract.WrongPlatformPenalization;
		}

		private static int ComputeDelayPenalty(Train.Train train, StationVisit actualStop, StationVisit scheduledStop)
		{
			// Minutes late, truncated toward zero. 150 s late gives 2 × DelayPenalization, while
			// 59 s late or any early arrival gives 0.
			var differenceInMinutes = (int)(actualStop.From.Subtract(scheduledStop.From).TotalSeconds / 60.0);
			Debug.Log("Difference in minutes for train " + train.Schedule.ReportingNumber + " [" + actualStop.Station.Name + "]:" + differenceInMinutes);
			if (differenceInMinutes > 0)
			{
				return differenceInMinutes * train.Schedule.Contract.DelayPenalization;
			}
			return 0;
		}
	}
}
