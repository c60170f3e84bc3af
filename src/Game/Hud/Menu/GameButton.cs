/*
 * Forwards UI clicks to GameButtons, BuildButtons and BuyButtons, so one component can serve as
 * the click target for all of them; it keeps no state of its own.
 */
using UnityEngine;

namespace Game.Hud.Menu
{
    public class GameButton : MonoBehaviour
    {
        public GameButtons GameButtons;
        public BuildButtons BuildButtons;
        public BuyButtons BuyButtons;

        public void BuildClicked()
        {
            GameButtons.BuildClicked();
        }
        
        public void BuyClicked()
        {
            GameButtons.BuyClicked();
        }
        
        public void ResearchClicked()
        {
            GameButtons.ResearchClicked();
        }

        public void ContractsClicked()
        {
            GameButtons.ContractsClicked();
        }

        public void TrainsClicked()
        {
            GameButtons.TrainsClicked();
        }

        public void BuildTrackClicked()
        {
            BuildButtons.BuildTrack();
        }
        
        public void BuildManualSemaphoreClicked()
        {
            BuildButtons.BuildManualSemaphore();
        }
        
        public void BuildAutoSemaphoreClicked()
        {
            BuildButtons.BuildAutoSemaphore();
        }
        
        public void BuildShuntingSemaphoreClicked()
        {
            BuildButtons.BuildShuntingSemaphore();
        }

        public void BuldozeClicked()
        {
            BuildButtons.Buldoze();
        }

        public void BuyPlatformClicked()
        {
            BuyButtons.BuyPlatform();
        }
        
        public void BuyConnectionUpgradeClicked()
        {
            BuyButtons.BuyConnectionUpgrade();
        }
    }
}
