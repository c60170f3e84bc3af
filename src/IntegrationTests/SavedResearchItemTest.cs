/*
 * Checks that loading a SavedResearchItem built from an outdated research item restores only
 * progress into the live item with id "ar". Each test first captures the live item's research,
 * category, title, description and points needed. It then saves the outdated item in one state
 * (untouched, advanced or finished) and loads it into the controller. Finally it asserts that the
 * descriptive fields keep their live values while points and finished state follow the saved item.
 */
using System.Collections;
using System.Linq;
using Game;
using static Game.ResearchController;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;


namespace IntegrationTests
{
    public class SavedResearchItemTest : BaseIntegrationTest
    {
        static SavedResearchItemTest()
        {
            LevelConfiguration.CurrentLevel = "trainMovementTest";
        }

        /// <summary>
        /// Re-reads GameController.Current on every access, so it always points at the controller
        /// of the current scene.
        /// </summary>
        private ResearchController researchController => GameController.Current.ResearchController;

        /// <summary>
        /// The field is static, but SetUp rebuilds it before every test, so an Advance or Finish in
        /// one test does not carry over into the next.
        /// </summary>
        private static ResearchItem oldVersionResearchItem;

        [SetUp]
        public new void Setup()
        {
            base.Setup();
            // The item carries "old title", "old desc" and 100 points needed, so the assertions
            // can tell whether Load copied descriptive data from the saved item or kept the live
            // values.
            oldVersionResearchItem = new ResearchItem("ar", ResearchCategory.Tracks, Research.TrackSpeed,
                "old title",
                "old desc",
                100);
        }


        [UnityTest]
        public IEnumerator SaveUntouchedResearchItem()
        {
            SetupScene();
            yield return new WaitForEndOfFrame();

            var savedResearch = new SavedResearchItem(oldVersionResearchItem);

            // Single throws if the controller has no item, or more than one item, with id "ar".
            var arItem = researchController.ResearchItems.Single(item => item.Id == "ar");
            var research = arItem.Research;
            var category = arItem.Category;
            var title = arItem.Title;
            var description = arItem.Description;
            var pointsNeeded = arItem.PointsNeeded;

            savedResearch.DumpOriginal();
            savedResearch.Load(researchController);


            Assert.AreEqual(research, arItem.Research);
            Assert.AreEqual(category, arItem.Category);
            Assert.AreEqual(title, arItem.Title);
            Assert.AreEqual(description, arItem.Description);
            Assert.IsFalse(arItem.IsFinished());
            // An untouched saved item restores zero points and an unfinished state.
            Assert.AreEqual(0, arItem.Points);
            Assert.AreEqual(pointsNeeded, arItem.PointsNeeded);
        }


        [UnityTest]
        public IEnumerator SaveAdvancedResearchItem()
        {
            SetupScene();
            yield return new WaitForEndOfFrame();

            oldVersionResearchItem.Advance();

            var savedResearch = new SavedResearchItem(oldVersionResearchItem);

            var arItem = researchController.ResearchItems.Single(item => item.Id == "ar");
            var research = arItem.Research;
            var category = arItem.Category;
            var title = arItem.Title;
            var description = arItem.Description;
            var pointsNeeded = arItem.PointsNeeded;

            savedResearch.DumpOriginal();
            savedResearch.Load(researchController);

            Assert.AreEqual(research, arItem.Research);
            Assert.AreEqual(category, arItem.Category);
            Assert.AreEqual(title, arItem.Title);
            Assert.AreEqual(description, arItem.Description);
            Assert.IsFalse(arItem.IsFinished());
            // After one Advance, the live item must carry exactly the saved item's points and
            // still be unfinished.
            Assert.AreEqual(oldVersionResearchItem.Points, arItem.Points);
            Assert.AreEqual(pointsNeeded, arItem.PointsNeeded);
        }


        [UnityTest]
        public IEnumerator SaveCompletedResearchItem()
        {
            SetupScene();
            yield return new WaitForEndOfFrame();

            oldVersionResearchItem.Finish();

            var savedResearch = new SavedResearchItem(oldVersionResearchItem);

            var arItem = researchController.ResearchItems.Single(item => item.Id == "ar");
            var research = arItem.Research;
            var category = arItem.Category;
            var title = arItem.Title;
            var description = arItem.Description;
            var pointsNeeded = arItem.PointsNeeded;

            savedResearch.DumpOriginal();
            savedResearch.Load(researchController);

            Assert.AreEqual(research, arItem.Research);
            Assert.AreEqual(category, arItem.Category);
            Assert.AreEqual(title, arItem.Title);
            Assert.AreEqual(description, arItem.Description);
            Assert.IsTrue(arItem.IsFinished());
            // A finished saved item sets the live points to the live PointsNeeded, not to the
            // saved item's 100.
            Assert.AreEqual(pointsNeeded, arItem.Points);
            Assert.AreEqual(pointsNeeded, arItem.PointsNeeded);
        }
    }
}
