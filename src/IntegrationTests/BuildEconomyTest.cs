/*
 * Tests that building in build mode spends wallet money. Each test loads the scene, enables the
 * wallet, sets the amount its case needs, builds tracks or semaphores with simulated clicks, and
 * asserts both the grid and the remaining balance. Each amount is chosen so the build either
 * spends the money exactly or cannot be afforded. When it cannot, the balance is left unchanged or
 * only partly spent.
 */
using System.Collections;
using Game.Board.Build;
using Game.Score;
using UnityEngine;
using UnityEngine.TestTools;
using NUnit.Framework;

namespace IntegrationTests
{
    public class BuildEconomyTest : BaseBuildTest
    {
        static BuildEconomyTest()
        {
            // Set once, before any instance of the class is created, so every test here uses the
            // unitTest level.
            Game.LevelConfiguration.CurrentLevel = "unitTest";
        }
        
        private const int InitialAmount = 10000;

        private CryptoCurrencyWallet wallet;
        
        [SetUp]
        public new void Setup()
        {
            base.Setup();
        }
        
        protected override void SetupScene() {
            base.SetupScene();
            // The wallet starts at 10000, and each test then calls InitWallet again with the
            // amount its case needs.
            wallet = GameController.LevelController.Wallet;
            wallet.Enable();
            wallet.InitWallet(InitialAmount);
        }

        [UnityTest]
        public IEnumerator TracksCostMoney()
        {
            SetupScene();
            // The track from (3, 5) through (2, 6) to (2, 8) spends exactly 6000, leaving 0.
            wallet.InitWallet(6000);
            GameController.LevelController.SwitchToBuildMode();
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
            yield return LeftClick(3, 5);
            yield return LeftClick(2, 6);
            yield return LeftClick(2, 8);
            yield return RightClick();
            yield return new WaitForEndOfFrame();
            Assert.AreEqual(0, wallet.MoneyAmount);
            yield return null;
        }

        [UnityTest]
        public IEnumerator NoMoneyTest()
        {
            SetupScene();
            // 2000 pays for the extension to (2, 6) but leaves nothing for (2, 7). So (2, 6)
            // becomes the end of the track and (2, 7) stays empty.
            wallet.InitWallet(2000);
            GameController.LevelController.SwitchToBuildMode();
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
            yield return LeftClick(3, 5);
            yield return LeftClick(2, 6);
            yield return LeftClick(2, 7);
            yield return RightClick();
            yield return new WaitForEndOfFrame();
            TestEndOfTrack(2, 6, GridDirection.Se);
            TestCellTrack(2, 7, '\0');
            Assert.AreEqual(0, wallet.MoneyAmount);
            yield return null;
        }

        [UnityTest]
        public IEnumerator CantStartWithoutMoney()
        {
            SetupScene();
            // 500 is too little for even one new cell: (3, 5) keeps its existing straight track,
            // (2, 6) stays empty and the balance is untouched.
            wallet.InitWallet(500);
            GameController.LevelController.SwitchToBuildMode();
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
            yield return LeftClick(3, 5);
            yield return LeftClick(2, 6);
            yield return RightClick();
            yield return new WaitForEndOfFrame();
            TestCellTrack(3, 5, '-');
            TestCellTrack(2, 6, '\0');
            Assert.AreEqual(500, wallet.MoneyAmount);
            yield return null;
        }

        [UnityTest]
        public IEnumerator SemaphoreCostsMoney()
        {
            SetupScene();
            wallet.InitWallet(InitialAmount);
            GameController.LevelController.SwitchToBuildMode();
            PlaceAndTestSemaphoreEast(3, 5);
            // The automatic semaphore takes the whole 10000.
            Assert.AreEqual(0, wallet.MoneyAmount);
            yield return null;
        }

        [UnityTest]
        public IEnumerator NoMoneyNoSemaphore()
        {
            SetupScene();
            // 5000 is below the 10000 automatic semaphore price from the previous test, so the
            // cell keeps its plain track and no money is taken.
            wallet.InitWallet(5000);
            GameController.LevelController.SwitchToBuildMode();
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);
            yield return LeftClick(3, 5);
            TestCellTrack(3, 5, '-');
            Assert.AreEqual(5000, wallet.MoneyAmount);
            yield return null;
        }

        [UnityTest]
        public IEnumerator FlipSemaphoreIsFree()
        {
            SetupScene();
            wallet.InitWallet(InitialAmount);
            GameController.LevelController.SwitchToBuildMode();
            PlaceAndTestSemaphoreEast(3, 5);
            Assert.AreEqual(0, wallet.MoneyAmount);
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);
            // A second click on the east semaphore turns it west without charging.
            yield return LeftClick(3, 5);

            TestCellContent(3, 5, GridCell.ContentType.AutoSemaphoreWest);
            Assert.AreEqual(0, wallet.MoneyAmount);   
            yield return null;
        }

        [UnityTest]
        public IEnumerator UpgradeSemaphore()
        {
            SetupScene();
            // 12000 in total: the manual semaphore takes 2000, and the upgrade to auto then takes
            // the remaining 10000, the full auto price.
            wallet.InitWallet(InitialAmount + CryptoCurrencyWallet.SemaphoreManualBuyUnitPrice);
            GameController.LevelController.SwitchToBuildMode();
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.ManualSemaphore);
            yield return LeftClick(3, 5);
            Assert.AreEqual(InitialAmount, wallet.MoneyAmount);
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);
            yield return LeftClick(3, 5);

            TestCellContent(3, 5, GridCell.ContentType.AutoSemaphoreEast);
            Assert.AreEqual(0, wallet.MoneyAmount);   
            yield return null;
        }
    }
}
