/*
 * Tracks research progress for a fixed list of upgrades, each belonging to a category and to a
 * Research kind. A category's items unlock one after another in list order. A caller picks an item
 * with StartResearch, and each Advance adds one point to it. When the item is finished, a
 * "ResearchComplete" event is raised with its Research kind and the current slot is cleared. Other
 * code reads the results through HasResearched and ResearchedValue. The nested Saved classes
 * snapshot each item's points by Id and write them back onto the live list on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Hud;
using Game.Railroad;
using UIElements;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

namespace Game
{
    public class ResearchController : MonoBehaviour
    {
        public Image ButtonImage;
        public Colors Colors;

        public ResearchItem CurrentResearch { get; private set; }
        /// <summary>
        /// Added to the button's GameObject in Awake and driven every frame by Update.
        /// </summary>
        private Blinker buttonBlinker;

        /// <summary>
        /// Groups the items by Research kind, keeping their order in ResearchItems. It is built in
        /// Awake, so lookups made before Awake has run fail on a null field.
        /// </summary>
        private ILookup<Research, ResearchItem> researchLookup;

        /// <summary>
        /// Order matters: within a category an item is available only once the one before it has
        /// finished, and ResearchedValue takes the last finished item of a kind. Value is the level
        /// an item grants, such as a station limit or a track speed.
        /// </summary>
        public readonly List<ResearchItem> ResearchItems = new List<ResearchItem>
        {
            new ResearchItem("sc1", ResearchCategory.Station, Research.StationCount, "Control Room – 7 stations", "Upgrades control room to operate up to 7 stations.", 5, 7),
            new ResearchItem("sc2", ResearchCategory.Station, Research.StationCount, "Control Room – 12 stations", "Upgrades control room to operate up to 12 stations.", 20, 12),
            new ResearchItem("sc3", ResearchCategory.Station, Research.StationCount, "Control Room – 20 stations", "Upgrades control room to operate up to 20 stations.", 50, 20),
            new ResearchItem("sh", ResearchCategory.Shunting, Research.Shunting, "Shunting", "Unlocks train shunting and shunting semaphore. WORK IN PROGRESS", 20),
            new ResearchItem("ts1", ResearchCategory.Tracks, Research.TrackSpeed, "Track speed - 70 kmph", "Upgrades tracks to allow speeds up to 70 kmph.", 15, Connection.Speeds[1]),
            new ResearchItem("ts2", ResearchCategory.Tracks, Research.TrackSpeed, "Track speed - 120 kmph", "Upgrades tracks to allow speeds up to 120 kmph.", 30, Connection.Speeds[2]),
            new ResearchItem("ts3", ResearchCategory.Tracks, Research.TrackSpeed, "Track speed - 200 kmph", "Upgrades tracks to allow speeds up to 200 kmph.", 60, Connection.Speeds[3]),
            new ResearchItem("sa1", ResearchCategory.Automation, Research.AutomationStationSameTrain, "Station Automation", "Unlocks the train automation. Responds to arrival to / departure from a station.", 5),
            new ResearchItem("sa2", ResearchCategory.Automation, Research.AutomationStationOtherTrain, "Advanced Station Automation", "Unlocks automation response to arrival of other train to a station.", 20),
            new ResearchItem("sa3", ResearchCategory.Automation, Research.AutomationAutoAccept, "Auto-accept", "Unlocks option to auto-accept arriving trains into a station.", 20),
            new ResearchItem("ar", ResearchCategory.Automation, Research.AutomaticRouting, "Automatic Routing", "Unlocks automated semaphores that set the switches automatically.", 50),
            new ResearchItem("notificationTrains", ResearchCategory.Notification, Research.NotificationTrains, "Trains panel", "Unlocks train option in the menu. See all trains that needs your attention.", 10)
        };

        /// <summary>
        /// Fallback values for kinds whose items carry a Value, used while none of their items is
        /// finished. Only these two kinds have an entry here.
        /// </summary>
        private readonly Dictionary<Research, int> InitialValue = new Dictionary<Research, int>
        {
            {Research.StationCount, 4},
            {Research.TrackSpeed, Connection.Speeds[0]}
        };

        private void Awake()
        {
            researchLookup = ResearchItems.ToLookup(item => item.Research);
            buttonBlinker = ButtonImage.gameObject.AddComponent<Blinker>();
            buttonBlinker.Colorable = new ColorableImage(ButtonImage, Colors);
        }

        private void Update()
        {
            // The button blinks while no research is running, prompting the player to pick one.
            if (CurrentResearch == null && buttonBlinker)
            {
                buttonBlinker.EnsureBlinking();
            }
            else
            {
                buttonBlinker.EnsureNotBlinking();
            }
        }

        /// <summary>
        /// Adds one point per call. For example, "sa1" needs 5 points, so the fifth call finishes
        /// it and CheckCompletion raises the event and clears CurrentResearch. With no research
        /// running, the call does nothing.
        /// </summary>
        public void Advance()
        {
            CurrentResearch?.Advance();
            CheckCompletion();
        }

        public bool HasResearched(Research research)
        {
            // Single throws unless exactly one item has this kind, so this suits single-item kinds
            // such as Shunting and not StationCount, which has three.
            return researchLookup[research].Single().IsFinished();
        }

        public int ResearchedValue(Research research)
        {
            // Picks the last finished item in list order. For example, with "sc1" and "sc2"
            // finished and "sc3" not, the result is 12. With none finished, it falls back to
            // InitialValue: 4 stations.
            var lastResearch = researchLookup[research].LastOrDefault(item => item.IsFinished());
            if (lastResearch == null)
            {
                return InitialValue[research];
            }
            return (int) lastResearch.Value;
        }

        public void StartResearch(ResearchItem item)
        {
            // An unavailable item is ignored silently, and any running research stays current.
            if (!IsAvailable(item))
            {
                return;
            }

            CurrentResearch = item;
        }

        public bool IsAvailable(ResearchItem item)
        {
            // Availability depends only on the previous item in the same category. For example,
            // "ts2" becomes available once "ts1" is finished, and the first item of a category is
            // always available.
            var itemsPerCategory = GetResearchItemsByCategory(item.Category).ToList();
            var index = itemsPerCategory.IndexOf(item);
            return index == 0 || itemsPerCategory[index - 1].IsFinished();
        }

        public void CompleteResearch(Research research)
        {
            // Takes the first unfinished item of this kind in list order, so repeated calls for
            // StationCount complete sc1, then sc2, then sc3.
            var researchItem = GetNotResearchedItem(research);
            if (researchItem == null)
            {
                return;
            }

            researchItem.Finish();
            // Routes completion through CurrentResearch so that the normal event fires. As a side
            // effect, any research that was running is no longer current, though it keeps its
            // points.
            CurrentResearch = researchItem;
            CheckCompletion();
        }

        public IEnumerable<ResearchItem> GetResearchItemsByCategory(ResearchCategory category)
        {
            return ResearchItems.Where(item => item.Category == category);
        }

        private ResearchItem GetNotResearchedItem(Research research)
        {
            // With every item of the kind finished, this yields null, and CompleteResearch then
            // does nothing.
            return researchLookup[research].FirstOrDefault(researchItem => !researchItem.IsFinished());
        }

        private void CheckCompletion()
        {
            // Raises the event only once an item reaches its PointsNeeded, and clears the slot so
            // that the event fires once per item.
            if (CurrentResearch == null || !CurrentResearch.IsFinished()) return;
            EventManager.TriggerEvent("ResearchComplete", CurrentResearch.Research);
            CurrentResearch = null;
        }

        public enum Research
        {
            TrackSpeed,
            StationCount,
            Shunting,
            AutomaticRouting,
            AutomationStationSameTrain,
            AutomationStationOtherTrain,
            AutomationAutoAccept,
            NotificationTrains
        }

        public enum ResearchCategory
        {
            Automation,
            Shunting,
            Tracks,
            Station,
            Notification
        }

        [Serializable]
        public class ResearchItem
        {
            public readonly string Id;
            public readonly ResearchCategory Category;
            public readonly string Title;
            public readonly string Description;
            public readonly int PointsNeeded;
            public readonly Research Research;
            public int Points { get; set; }
            public readonly int? Value;

            public ResearchItem(string id, ResearchCategory category, Research research, string title, string description,
                int pointsNeeded, int? value = null)
            {
                Id = id;
                Category = category;
                Research = research;
                Title = title;
                Description = description;
                PointsNeeded = pointsNeeded;
                Value = value;
            }

            public void Advance()
            {
                Points += 1;
            }

            public bool IsFinished()
            {
                return Points >= PointsNeeded;
            }

            public void Finish()
            {
                // Pins Points to exactly PointsNeeded, which satisfies IsFinished whatever the
                // earlier count was.
                Points = PointsNeeded;
            }

            private bool Equals(ResearchItem other)
            {
                return string.Equals(Id, other.Id);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != GetType()) return false;
                return Equals((ResearchItem) obj);
            }

            public override int GetHashCode()
            {
                return Id != null ? Id.GetHashCode() : 0;
            }
        }

        [Serializable]
        public class SavedResearchController
        {
            private readonly List<SavedResearchItem> researchItems;
            private readonly SavedResearchItem currentResearch;

            public SavedResearchController(ResearchController researchController)
            {
                researchItems = researchController.ResearchItems
                    .Select(item => new SavedResearchItem(item)).ToList();
                if (researchController.CurrentResearch != null)
                {
                    // Single throws if the running item's Id is missing from the saved list or
                    // appears in it more than once.
                    currentResearch =  researchItems.Single(savedResearchItem => savedResearchItem.id == researchController.CurrentResearch.Id);
                }
            }

            public void Load(ResearchController researchController)
            {
                researchItems.ForEach(item => { item.Load(researchController); });
                if (currentResearch != null)
                {
                    // Resolves the saved Id against the live list. If no item has that Id,
                    // CurrentResearch becomes null.
                    researchController.CurrentResearch = researchController.ResearchItems.SingleOrDefault(item => item.Id == currentResearch.id);
                }
            }
        }
        [Serializable]
        public class SavedResearchItem
        {
            public readonly string id;
            private readonly int points;
            private readonly bool researched;
            [NonSerialized]
            private ResearchItem original;

            public SavedResearchItem(ResearchItem researchItem)
            {
                id = researchItem.Id;
                points = researchItem.Points;
                researched = researchItem.IsFinished();
                original = researchItem;
            }

            /// <summary>
            /// Matches by Id, so saved entries without a live counterpart are skipped.
            /// </summary>
            public void Load(ResearchController researchController)
            {
                var researchItem = researchController.ResearchItems.SingleOrDefault(item => item.Id == id);
                if (researchItem == null)
                {
                    return;
                }

                researchItem.Points = points;
                // Finish keeps the item finished even if the restored point count is below its
                // PointsNeeded.
                if (researched)
                {
                    researchItem.Finish();
                }
            }

            public void DumpOriginal()
            {
                original = null;
            }
        }
    }
}
