/*
 * Drives the main HUD menu by tracking one active game mode and one open panel, and keeps the
 * buttons, the secondary menus and the GameController's modes in step. Most handlers first record
 * whether their target was already open, then call DeactivateAll, then ChangeMode, and finally
 * show their own UI, so clicking the same button twice closes it. ChangeMode switches the previous
 * GameController mode off, and the highlight it sets survives because DeactivateAll has already
 * reset every button to white.
 */
using System;
using System.Linq;
using Game.Automation;
using Game.Board;
using Game.Contract;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud.Menu
{
	public class GameButtons : MonoBehaviour
	{
		private enum GameMode
		{
			Default,
			Build,
			Buy,
			Automation
		}

		private enum GamePanel
		{
			None,
			Research,
			Contracts,
			Trains,
			Automation,
			Debug
		}

		public GameController GameController;
		public LevelController LevelController;
		public Colors Colors;
		public Button BuyButton;
		public Button BuildButton;
		public Button ResearchButton;
		public Button ContractsButton;
		public Button TrainsButton;

		public ResearchController ResearchController;

		public CanvasGroup BuyButtonsPanel;
		public CanvasGroup BuildButtonsPanel;

		public BuildButtons BuildButtons;
		public BuyButtons BuyButtons;

		public GameObject SecondaryButtonsPanel;

		public ResearchPanel ResearchPanel;
		public ContractsPanel ContractsPanel;
		public TrainsPanel TrainsPanel;
		public DebugPanel DebugPanel;
		public AutomationPanel AutomationPanel;

		/// <summary>
		/// Tracked separately from activePanel; CloseAllPanels resets the mode only when the
		/// automation panel was the open one.
		/// </summary>
		private GameMode activeMode;
		private GamePanel activePanel;

		private bool buildMode;
		private bool buyMode;

		private void Awake()
		{
			// DeactivateSecondaryMenu calls SetActive on SecondaryButtonsPanel, so the initial
			// hide is skipped while that panel is unassigned.
			if (SecondaryButtonsPanel != null)
				DeactivateAll();

			EventManager.StartListening("ResearchComplete", ResearchCompleted);
		}

		private void Update()
		{
			// Nothing is gated before a level is loaded; after that, both buttons follow the
			// level's IsBuildingEnabled every frame.
			if (LevelController.CurrentLevel == null)
				return;

			var enabled = LevelController.CurrentLevel.IsBuildingEnabled;
			BuildButton.interactable = enabled;
			BuyButton.interactable = enabled;
		}

		[UsedImplicitly]
		public void BuildClicked()
		{
			DeactivateAll();

			// DeactivateAll has already hidden the build menu, so switching to Default here
			// finishes the toggle off and calls BuildModeOff.
			if (activeMode == GameMode.Build)
			{
				ChangeMode(GameMode.Default);
				return;
			}

			ActivateSecondaryMenu(BuildButtonsPanel);
			// ChangeMode runs before BuildModeOn so that the previous mode is switched off first;
			// it also highlights the Build button.
			ChangeMode(GameMode.Build);

			GameController.BuildModeOn();
			BuildButtons.BuildTrack();
		}

		[UsedImplicitly]
		public void BuyClicked()
		{
			DeactivateAll();

			if (activeMode == GameMode.Buy)
			{
				ChangeMode(GameMode.Default);
				return;
			}

			ActivateSecondaryMenu(BuyButtonsPanel);
			ChangeMode(GameMode.Buy);

			GameController.BuyModeOn();
			BuyButtons.BuyPlatform();
		}

		[UsedImplicitly]
		public void ResearchClicked()
		{
			// Read before DeactivateAll, because DeactivateAll resets activePanel to None.
			var shouldActivate = activePanel != GamePanel.Research;
			DeactivateAll();
			ChangeMode(GameMode.Default);
			ResearchButton.image.color = shouldActivate ? Colors.HighlightedColor : Color.white;
			ResearchPanel.gameObject.SetActive(shouldActivate);
			activePanel = shouldActivate ? GamePanel.Research : GamePanel.None;
		}

		public void ShowContracts()
		{
			// Open-only variant: a contracts panel that is already open stays open instead of
			// toggling shut.
			if (activePanel == GamePanel.Contracts)
				return;

			ToggleContracts();
		}

		[UsedImplicitly]
		public void ContractsClicked() => ToggleContracts();

		private void ToggleContracts()
		{
			var shouldActivate = activePanel != GamePanel.Contracts;
			DeactivateAll();
			ChangeMode(GameMode.Default);
			ContractsButton.image.color = shouldActivate ? Colors.HighlightedColor : Color.white;
			ContractsPanel.gameObject.SetActive(shouldActivate);
			activePanel = shouldActivate ? GamePanel.Contracts : GamePanel.None;
		}

		[UsedImplicitly]
		public void TrainsClicked()
		{
			var shouldActivate = activePanel != GamePanel.Trains;
			DeactivateAll();
			ChangeMode(GameMode.Default);
			TrainsButton.image.color = shouldActivate ? Colors.HighlightedColor : Color.white;
			TrainsPanel.gameObject.SetActive(shouldActivate);
			activePanel = shouldActivate ? GamePanel.Trains : GamePanel.None;
		}

		public void ShowDebugPanel()
		{
			var shouldActivate = activePanel != GamePanel.Debug;
			DeactivateAll();
			ChangeMode(GameMode.Default);
			DebugPanel.gameObject.SetActive(shouldActivate);
			activePanel = shouldActivate ? GamePanel.Debug : GamePanel.None;
		}

		[UsedImplicitly]
		public void ToggleAutomation() => StartCoroutine(ToggleAutomationLate());

		/// <summary>
		/// Waits for the end of the current frame, then toggles with no contract, so
		/// GameController.AutomationModeOn is not called.
		/// </summary>
		private System.Collections.IEnumerator ToggleAutomationLate()
		{
			yield return new WaitForEndOfFrame();
			ToggleAutomation(null);
			yield return null;
		}

		public void ToggleAutomation(Contract.Contract contract)
		{
			var shouldActivate = activePanel != GamePanel.Automation;

			// A second toggle while in automation mode closes everything, and CloseAllPanels
			// returns the mode to Default when the automation panel was the open one.
			if (activeMode == GameMode.Automation)
			{
				DeactivateAll();
				return;
			}

			DeactivateAll();
			ChangeMode(GameMode.Automation);
			if (contract != null)
			{
				// Every automation of the contract is deselected. The last one is handed to
				// AutomationModeOn, or null when the list is empty or null.
				contract.Automation?.ForEach(automation => automation.Selected = false);
				GameController.AutomationModeOn(contract.Automation?.LastOrDefault());
			}

			AutomationPanel.gameObject.SetActive(shouldActivate);
			AutomationPanel.Contract = contract;
			activePanel = shouldActivate ? GamePanel.Automation : GamePanel.None;
		}

		public void ShowAutomation(Contract.Contract contract)
		{
			ToggleAutomation(contract);
			// Assigned again after the toggle, so the panel keeps this contract even when the
			// toggle closed it.
			AutomationPanel.Contract = contract;
		}

		public bool CloseAllPanels()
		{
			// True when a panel was open before closing, which lets callers tell whether the close
			// did anything.
			var anyWasOpen = activePanel != GamePanel.None;

			ResearchPanel.gameObject.SetActive(false);
			ContractsPanel.gameObject.SetActive(false);
			TrainsPanel.gameObject.SetActive(false);
			DebugPanel.gameObject.SetActive(false);
			AutomationPanel.gameObject.SetActive(false);

			if (activePanel == GamePanel.Automation)
				ChangeMode(GameMode.Default);

			activePanel = GamePanel.None;

			BuildButton.image.color = Color.white;
			BuyButton.image.color = Color.white;
			ResearchButton.image.color = Color.white;
			ContractsButton.image.color = Color.white;
			TrainsButton.image.color = Color.white;

			return anyWasOpen;
		}

		[UsedImplicitly]
		public void CloseAll() => StartCoroutine(CloseAllPanelsLate());

		private System.Collections.IEnumerator CloseAllPanelsLate()
		{
			yield return new WaitForEndOfFrame();
			CloseAllPanels();
			yield return null;
		}

		private void DeactivateAll()
		{
			DeactivateSecondaryMenu(BuildButtonsPanel);
			DeactivateSecondaryMenu(BuyButtonsPanel);
			CloseAllPanels();
		}

		private void ChangeMode(GameMode newMode)
		{
			if (activeMode == newMode)
				return;

			switch (activeMode)
			{
				case GameMode.Build:
					GameController.BuildModeOff();
					break;
				case GameMode.Buy:
					GameController.BuyModeOff();
					break;
				case GameMode.Automation:
					GameController.AutomationModeOff();
					break;
				case GameMode.Default:
					break;
				default:
					// Reached only with a GameMode value outside the declared members.
					throw new ArgumentOutOfRangeException();
			}

			switch (newMode)
			{
				case GameMode.Build:
					BuildButton.image.color = Colors.HighlightedColor;
					break;
				case GameMode.Buy:
					BuyButton.image.color = Colors.HighlightedColor;
					break;
			}

			activeMode = newMode;
		}

		private void ActivateSecondaryMenu(CanvasGroup canvasGroup)
		{
			canvasGroup.gameObject.SetActive(true);
			SecondaryButtonsPanel.SetActive(true);
		}

		private void DeactivateSecondaryMenu(CanvasGroup canvasGroup)
		{
			canvasGroup.gameObject.SetActive(false);
			SecondaryButtonsPanel.SetActive(false);
		}

		private void ResearchCompleted(object[] args)
		{
			// Re-evaluated on every research completion; the Trains button becomes usable once
			// NotificationTrains has been researched.
			TrainsButton.interactable = ResearchController.HasResearched(ResearchController.Research.NotificationTrains);
		}
	}
}
