/*
 * Drives a scripted tutorial campaign as a chain of event-driven steps. Start buys and activates a
 * fixed set of station tracks, places the first commuter pair and registers listeners. Each step
 * handler waits for one train, picked by reporting number, to reach its terminus, adds contracts,
 * then calls its Repeatable counterpart. That counterpart records the step number, swaps event
 * listeners and sets UI or time state. Save stores only that number; Load and SkipSteps call
 * RunStep, which replays every Repeatable method up to the stored step in order, so listeners and
 * buttons end as they would in a live run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contract;
using Game.Railroad;
using Game.Schedule;
using Game.Time;
using NUnit.Framework;
using UnityEngine;

namespace Game.Level {
	public class Campaign : LevelDefinition {
		/// <summary>
		/// Save payload for the campaign: only the step index that RunStep replays up to.
		/// </summary>
		[Serializable]
		public class SavedCampaign : LevelDefinitionState {
			public readonly int Step;

			public SavedCampaign(int step) {
				this.Step = step;
			}
		}
		
		private readonly GameController gameController;
		public string Name => "campaign";
		public bool IsEndless => true;
		public bool IsBuildingEnabled => true;
		public ScoringModel ScoringModel => ScoringModel.ECONOMY;
		public int InitialScore => 10000;
		/// <summary>
		/// Random contracts stay off until Step5Repeatable calls ContractController.Enable.
		/// </summary>
		public bool ContractsEnabled => false;
		public bool ConfirmEachContract => false;
		public bool SaveLoadPossible => true;

		/// <summary>
		/// Progress index from 0 to 5, written by the Repeatable methods (SkipSteps sets it to 100
		/// only briefly) and persisted by Save.
		/// </summary>
		private int step = 0;

		public Campaign(GameController gameController) {
			this.gameController = gameController;
		}
		
		/// <summary>
		/// Trains here come from contracts that the steps create, not from a level timetable, so
		/// the list is empty.
		/// </summary>
		public List<ScheduledTrain> CreateTimetable(Dictionary<string, Station> stations) {
			return new List<ScheduledTrain>();
		}
		
		/// <summary>
		/// Replays the Repeatable parts cumulatively in ascending order, because each one stops the
		/// listener its predecessor registered; for step 3 it runs steps 0 through 3 and ends with
		/// Step4 waiting on trainAtTerminus. One-time work such as buying tracks and creating
		/// contracts is not repeated.
		/// </summary>
		private void RunStep() {
			TrainLibrary.Setup(GameController.StationRepository.GetStationMap());

			int currentStep = this.step;
			if (currentStep >= 0) {
				Step0Repeatable();
			}
			if (currentStep >= 1) {
				Step1Repeatable();
			}
			if (currentStep >= 2) {
				Step2Repeatable();
			}
			if (currentStep >= 3) {
				Step3Repeatable();
			}
			if (currentStep >= 4) {
				Step4Repeatable();
			}
			if (currentStep >= 5) {
				Step5Repeatable();
			}
		}
		
		[DebugMethod]  
		public void SkipSteps() {
			this.step = 100;
			RunStep();
		}

		/// <summary>
		/// Entry point for a new campaign; Load goes through RunStep instead.
		/// </summary>
		public void Start() {
			Debug.Log("Starting the campaign");
			TrainLibrary.Setup(GameController.StationRepository.GetStationMap());
			/*
			 * The VERY first train arrives
			 */
			Step0();
		}

		/// <summary>
		/// Sets up the fixed layout: buys four station tracks, resets speed limits, turns off
		/// station auto-accept, activates switches east of Dejvice and Docks and the track beyond
		/// the Dejvice tunnel, and points the camera at the two kept tracks.
		/// </summary>
		private void BuyCampaignTracks() {
			gameController.BuyController.SetTypeToBuy(BuyController.TypeToBuy.Platform);
			
			List<Node> trackList = new List<Node>();
			
			// Funds the purchases with a temporary balance; Step0 restores the earlier amount
			// afterwards, so the layout costs the player nothing.
			gameController.LevelController.Wallet.InitWallet(100000);
			Track dejviceEasternTrack = gameController.BuyController.BuyStationTrack("Dejvice", 1);
			trackList.Add(dejviceEasternTrack);
			
			gameController.BuyController.BuyStationTrack("Dejvice", 2);
			gameController.BuyController.BuyStationTrack("Bubny", 2);
			Track docksTrack = gameController.BuyController.BuyStationTrack("Docks", 1);
			trackList.Add(docksTrack);

			gameController.BuyController.SwitchFromBuyMode();

			// Applies to every track on the board, not only the ones just bought.
			GameController.NodeRepository.GetNodes()
				.OfType<Track>()
				.ForEach(track => track.ResetMaxSpeed());

			// Distinct makes AutoAccept get switched off once per station, even when a station
			// owns several platform tracks.
			GameController.NodeRepository.GetNodes()
				.OfType<Track>()
				.Where(track => track.Station != null)
				.Select(track => track.Station)
				.Distinct()
				.ForEach(station => { station.AutoAccept = false; });
				
				
			//DEJVICE STATION tracks
			Switch dejviceEasternSwitch = ((dejviceEasternTrack.EndPoints[1] as Semaphore)?.East as Track)?.EndPoints[1] as Switch;
			// The switch is reached by walking from the platform's eastern end semaphore to the
			// track beyond it and taking that track's far end; ActivateSwitch asserts the walk
			// found one.
			ActivateSwitch(dejviceEasternSwitch);
			// First throws if the switch has no connection heading east.
			Track dejviceTunnelTrack = dejviceEasternSwitch.Connections
				.First(connection => connection.HeadingFrom(dejviceEasternSwitch) == RailroadDirection.East) as Track;
			if (dejviceTunnelTrack != null) {
				ActivateTrack((dejviceTunnelTrack.EndPoints[1] as Semaphore)?.East as Track);
			}
			
			ActivateSwitch(((dejviceEasternTrack.EndPoints[1] as Semaphore)?.East as Track)?.EndPoints[1] as Switch);
			
			
			// Same walk from the eastern semaphore of the Docks platform to the next switch.
			ActivateSwitch(((docksTrack.EndPoints[1] as Semaphore)?.East as Track)?.EndPoints[1] as Switch);
			
			gameController.CameraController.FocusCameraToObjects(trackList);
		}

		private void Step0() {
			var money = gameController.LevelController.Wallet.MoneyAmount;
			BuyCampaignTracks();
			gameController.LevelController.Wallet.InitWallet(money);

			// First commuter pair: Com1000 leaves Dejvice at 7:59 and Com1010 returns from Bubny
			// at 8:04; SetConversion links the outbound train to its return working.
			ScheduledTrain first = TrainLibrary.DejviceToBubny("Com1000", new System.TimeSpan(7, 59, 0));
			ScheduledTrain back = TrainLibrary.BubnyToDejvice("Com1010", new System.TimeSpan(8, 4, 0));

			first.SetConversion(back);

			// Both contracts are created already accepted, with ids 100 and 101.
			gameController.ContractController.CreateAcceptedContractFromSchedule(first, TrainType.COMMUTER,
				ReuseMode.ARRIVE_KEEP, 100, true, System.TimeSpan.FromHours(1), 1, 2000, 400, 100);

			gameController.ContractController.CreateAcceptedContractFromSchedule(back, TrainType.COMMUTER,
				ReuseMode.REUSE_EXIT, 101, true, System.TimeSpan.FromHours(1), 1, 2000, 400, 100);
			
			Step0Repeatable();
		}

		/// <summary>
		/// Time stays paused and the contracts button disabled until the first trainSpawned event
		/// reaches Step1.
		/// </summary>
		private void Step0Repeatable() {
			gameController.ContractsPanel.DisableAutoAccept();
			
			gameController.GameButtons.ContractsButton.interactable = false;
			
			gameController.TimeController.PauseTime();
			EventManager.StartListening("trainAtTerminus", Step2, true);
			EventManager.StartListening("trainSpawned", Step1, true);
		}

		/*
		 * The first train spawned its siblings
		 */
		private void Step1(object[] _) {
			Step1Repeatable();
		}

		/// <summary>
		/// Resumes time and drops the trainSpawned listener, so this runs once.
		/// </summary>
		private void Step1Repeatable() {
			this.step = 1;
			this.gameController.TimeController.ResumeTime();
			EventManager.StopListening("trainSpawned", Step1);
		}

		/*
		 * We are goodk, wait 1 minute to drive also a freight train
		 */
		private void Step2(object[] args) {
			// Any other train reaching a terminus is ignored; only the return train Com1010 moves
			// the campaign on.
			if (((Train.Train) args[0]).Schedule.ReportingNumber != "Com1010") {
				return;
			}
			
			// The freight's scheduled time is one minute before the current game time.
			ScheduledTrain fr = TrainLibrary.DejviceToPort("Fr2000", gameController.TimeController.CurrentTime.Subtract(System.TimeSpan.FromMinutes(
				1)));
			
			gameController.ContractController.CreateAcceptedContractFromSchedule(fr, TrainType.FREIGHT, ReuseMode.ARRIVE_EXIT, 200, true, System.TimeSpan.FromHours(1), 1, 2000, 400, 100);
			
			Step2Repeatable();

		}
		
		/// <summary>
		/// SlowTime is registered here and again in Step3Repeatable, each time as a listener that
		/// removes itself after firing.
		/// </summary>
		private void Step2Repeatable() {
			this.step = 2;
			EventManager.StopListening("trainAtTerminus", Step2);
			EventManager.StartListening("trainWaiting", SlowTime, true);
			EventManager.StartListening("trainAtTerminus", Step3, true);
		}
		
		/*
		 * Alll good, let's plan for the 3 cycles
		 */
		private void Step3(object[] args) {
			if (((Train.Train) args[0]).Schedule.ReportingNumber != "Fr2000") {
				return;
			}
			
			// All three cycles below are offset from this base time.
			System.TimeSpan current = TimeController.CeilToNextMinute(gameController.TimeController.CurrentTime, System.TimeSpan.Zero);

			// Cycles are 20 minutes apart: with i 0 (trNumber 1) the trains are Com1020, Com1030
			// and Fr1010 at base, base+5 and base+6 minutes with contract ids 104, 105 and 202;
			// with i 2 they are Com1060, Com1070 and Fr1030 from base+40.
			for (int i = 0; i < 3; i++) {
				System.TimeSpan cycle = System.TimeSpan.FromMinutes(i * 20);
				
				var trNumber = i+1;
				
				ScheduledTrain first = TrainLibrary.DejviceToBubny(
					$"Com10{trNumber * 2}0",
					current + cycle);
				
				ScheduledTrain back = TrainLibrary.BubnyToDejvice(
					$"Com10{trNumber * 2 + 1}0", 
					current + System.TimeSpan.FromMinutes(5) + cycle);

				first.SetConversion(back);
				
				ScheduledTrain fr = TrainLibrary.DejviceToPort(
					$"Fr10{trNumber}0", 
					current + System.TimeSpan.FromMinutes(6) + cycle);

				gameController.ContractController.CreateAcceptedContractFromSchedule(first, TrainType.COMMUTER,
					ReuseMode.ARRIVE_KEEP, 102 + trNumber * 2, true, System.TimeSpan.FromHours(1), 10, 2000, 400, 100);
			
				gameController.ContractController.CreateAcceptedContractFromSchedule(back, TrainType.COMMUTER, 
					ReuseMode.REUSE_EXIT, 103 + trNumber * 2, true, System.TimeSpan.FromHours(1), 10, 2000, 400, 100);

				gameController.ContractController.CreateAcceptedContractFromSchedule(fr, TrainType.FREIGHT, 
					ReuseMode.ARRIVE_EXIT, 201 + trNumber, true, System.TimeSpan.FromHours(1), 5, 3000, 100, 1000);
			}
			
			Step3Repeatable();

		}
		
		private void Step3Repeatable() {
			this.step = 3;
			EventManager.StopListening("trainAtTerminus", Step3);
			EventManager.StartListening("trainAtTerminus", Step4, true);
			EventManager.StartListening("trainWaiting", SlowTime, true);
		}
		
		/*
		 * 10+20 minutes - player is okay, He can choose if he scedule random contracts
		 */
		private void Step4(object[] args) {
			// Com1050 is the return train of the second cycle built in Step3.
			if (((Train.Train) args[0]).Schedule.ReportingNumber != "Com1050") {
				return;
			}

			// Unlike earlier steps, this contract is added without being created as accepted, and
			// the contracts panel is then shown to the player.
			ContractedStationVisit first = new ContractedStationVisit(GameController.StationRepository.GetStationByName("Dejvice"), System.TimeSpan.FromMinutes(1), false);
			ContractedStationVisit back = new ContractedStationVisit(GameController.StationRepository.GetStationByName("Bubny"), System.TimeSpan.FromMinutes(1), true);

			Contract.Contract contract = new Contract.Contract(TrainType.COMMUTER, ReuseMode.ARRIVE_KEEP, 110, first, back, null, true, System.TimeSpan.FromHours(1), 10, System.TimeSpan.FromHours(5)) {
				PaymentPerTrain = 2000,
				DelayPenalization = 400,
				WrongPlatformPenalization = 100
			};
				
			this.gameController.ContractController.AddContract(contract);

			this.gameController.GameButtons.ShowContracts();
			
			gameController.TimeController.TimeNormal();

			Step4Repeatable();
		}

		private void Step4Repeatable() {
			this.step = 4;
			EventManager.StopListening("trainAtTerminus", Step4);
			// Re-enables the button that Step0Repeatable disabled.
			this.gameController.GameButtons.ContractsButton.interactable = true;
			EventManager.StartListening("trainAtTerminus", StartRandomContracts, true);
		}

		private void StartRandomContracts(object[] args) {
			// Continues when Com1100 reaches a terminus, or with any terminus arrival once the
			// time is past 8:40.
			if (((Train.Train) args[0]).Schedule.ReportingNumber != "Com1100" && GameController.Current.TimeController.CurrentTime <= new System.TimeSpan(8, 40, 0)) {
				return;
			}
			Step5Repeatable();
		}

		/// <summary>
		/// Final step: enables ContractController and stops listening for terminus arrivals.
		/// </summary>
		private void Step5Repeatable() {
			this.step = 5;
			this.gameController.ContractController.Enable();
			EventManager.StopListening("trainAtTerminus", StartRandomContracts);
		}

		/// <summary>
		/// Sets time to normal speed on the first trainWaiting event, then unregisters itself.
		/// </summary>
		private void SlowTime(object[] args) {
			gameController.TimeController.TimeNormal();  
			EventManager.StopListening("trainWaiting", SlowTime);
		}
		
		/// <summary>
		/// Marks the switch and each of its connections active; the assertion fails if a navigation
		/// chain above produced null.
		/// </summary>
		private static void ActivateSwitch(Switch swich) {
			Assert.NotNull(swich, "swich != null");
			swich.Active = true;
			foreach (Connection connection in swich.Connections) {
				connection.Active = true;
			}
		}

		/// <summary>
		/// A null track throws here, since its fields are read without a check.
		/// </summary>
		private static void ActivateTrack(Track track) {
			track.Active = true;
			track.EndPoints[0].Active = true;
			track.EndPoints[1].Active = true;
		}

		public LevelDefinitionState Save() {
			return new SavedCampaign(this.step);
		}

		/// <summary>
		/// A state saved by another level fails the assertion; otherwise listeners and UI are
		/// rebuilt for the saved step.
		/// </summary>
		public void Load(LevelDefinitionState state) {
			SavedCampaign campaign = state as SavedCampaign;
			Assert.NotNull(campaign,"Bad saved for this level");

			this.step = campaign.Step;
			RunStep();
		}
	}
}
