/*
 * Runs the build-mode toolbar. Each mode method tells GameGrid what to build, resets every button,
 * then highlights and disables the chosen one so it cannot be clicked again. The auto and shunting
 * semaphore buttons are gated by research through interactable, and when ResearchComplete fires
 * the gates are applied again and the current highlight restored.
 */
using Game.Board;
using Game.Board.Build;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Game.Hud.Menu
{
    public class BuildButtons : MonoBehaviour
    {
        public GameGrid GameGrid;
        public ResearchController ResearchController;
        public Colors Colors;
        public Button BuildTrackButton;
        public Button BuildManualSemaphoreButton;
        public Button BuildAutoSemaphoreButton;
        public Button BuildShuntingSemaphoreButton;
        public Button BuldozeButton;

        /// <summary>
        /// The highlighted button, null until the first pick; it is kept so the highlight can be
        /// restored after a research refresh.
        /// </summary>
        private Button selected;

        private void Awake()
        {
            EnableAll();

            EventManager.StartListening("ResearchComplete", ResearchCompleted, false);
        }

        private void ResearchCompleted(params object[] args)
        {
            EnableAll();
            // EnableAll has just cleared every highlight, so the previously chosen button is
            // selected again.
            if (selected != null)
                Select(selected);
        }

        [UsedImplicitly]
        public void BuildTrack()
        {
            GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

            EnableAll();
            Select(BuildTrackButton);
        }

        [UsedImplicitly]
        public void BuildManualSemaphore()
        {
            GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.ManualSemaphore);

            EnableAll();
            Select(BuildManualSemaphoreButton);
        }

        [UsedImplicitly]
        public void BuildAutoSemaphore()
        {
            GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);

            EnableAll();
            Select(BuildAutoSemaphoreButton);
        }

        [UsedImplicitly]
        public void BuildShuntingSemaphore()
        {
            GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.ShuntingSemaphore);

            EnableAll();
            Select(BuildShuntingSemaphoreButton);
        }

        [UsedImplicitly]
        public void Buldoze()
        {
            GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);

            EnableAll();
            Select(BuldozeButton);
        }

        /// <summary>
        /// Sets enabled, which Select turns off, separately from interactable, which carries the
        /// research gate, so a locked button stays locked even after it is reset.
        /// </summary>
        private void EnableAll()
        {
            BuildTrackButton.enabled = true;
            BuildManualSemaphoreButton.enabled = true;
            BuildAutoSemaphoreButton.interactable =
                ResearchController.HasResearched(ResearchController.Research.AutomaticRouting);
            BuildAutoSemaphoreButton.enabled = true;
            BuildShuntingSemaphoreButton.interactable =
                ResearchController.HasResearched(ResearchController.Research.Shunting);
            BuildShuntingSemaphoreButton.enabled = true;
            BuldozeButton.enabled = true;

            BuildTrackButton.image.color = Color.white;
            BuildManualSemaphoreButton.image.color = Color.white;
            BuildShuntingSemaphoreButton.image.color = Color.white;
            BuildAutoSemaphoreButton.image.color = Color.white;
            BuldozeButton.image.color = Color.white;
        }

        private void Select(Button button)
        {
            // Disabling the Button component stops further clicks on the mode that is already
            // active.
            button.enabled = false;
            button.image.color = Colors.HighlightedColor;
            selected = button;
        }
    }
}
