/*
 * Debug buttons that add money, complete research, skip campaign steps and change the music level,
 * each forwarding to the matching controller.
 */
using Game.Level;
using Game.Score;
using UnityEngine;

namespace Game.Hud.Menu
{
    public class DebugPanel : MonoBehaviour
    {
        public CryptoCurrencyWallet CryptoCurrencyWallet;
        public ResearchController ResearchController;
        public GameController GameController;
        public MusicController MusicController;

        public void MoneyClicked()
        {
            CryptoCurrencyWallet.Plus(10000);
        }

        public void MegaMoneyClicked()
        {
            CryptoCurrencyWallet.Plus(100000);
        }

        public void ResearchClicked()
        {
            // Does nothing when no research is in progress.
            if (ResearchController.CurrentResearch != null)
                ResearchController.CompleteResearch(ResearchController.CurrentResearch.Research);
        }

        public void ResearchAllClicked()
        {
            // Each call finishes one tier and raises ResearchComplete for it.
            ResearchController.ResearchItems.ForEach(item => ResearchController.CompleteResearch(item.Research));
        }

        public void SkipCampaignClicked()
        {
            (GameController.LevelController.CurrentLevel as Campaign)?.SkipSteps();
        }

        public void MusicIncreaseClicked()
        {
            MusicController.IncreaseLevel();
        }

        public void MusicDecreaseClicked()
        {
            MusicController.DecreaseLevel();
        }
    }
}
