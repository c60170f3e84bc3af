/*
 * Switches between two purchase modes: picking one resets both buttons, highlights and disables
 * the chosen one, and tells BuyController what to buy next.
 */
using Game.Board;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud.Menu
{
    public class BuyButtons : MonoBehaviour
    {
        public Colors Colors;
        public Button BuyPlatformButton;
        public Button BuyTrackUpgradeButton;
        public BuyController BuyController;

        public void BuyPlatform()
        {
            ResetButtons();

            BuyPlatformButton.enabled = false;
            BuyPlatformButton.image.color = Colors.HighlightedColor;
            BuyController.SetTypeToBuy(BuyController.TypeToBuy.Platform);
        }

        [UsedImplicitly]
        public void BuyConnectionUpgrade()
        {
            ResetButtons();

            BuyTrackUpgradeButton.enabled = false;
            BuyTrackUpgradeButton.image.color = Colors.HighlightedColor;
            BuyController.SetTypeToBuy(BuyController.TypeToBuy.ConnectionUpgrade);
        }

        /// <summary>
        /// Undoes the highlight and the disabled state from any earlier pick before the new one is
        /// applied.
        /// </summary>
        private void ResetButtons()
        {
            BuyPlatformButton.image.color = Color.white;
            BuyTrackUpgradeButton.image.color = Color.white;

            BuyPlatformButton.enabled = true;
            BuyTrackUpgradeButton.enabled = true;
        }
    }
}
