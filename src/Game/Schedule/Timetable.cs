/*
 * A Unity component that queues a level's scheduled trains by PrepareTime and releases them as the
 * clock passes that time. dispatchedIdx marks the last released train. Only the pending trains
 * after it are ever re-sorted, so the released prefix keeps its order. NextToPrepare releases at
 * most one due train per call, and RewindToTime drains all that are due. Adding or setting trains
 * also registers them in the repository, which SavedTimetable.Load later resolves references
 * through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game;
using Game.Contract;
using Game.Railroad;
using UnityEngine;

namespace Game.Schedule
{
    public class Timetable : MonoBehaviour
    {
        private List<ScheduledTrain> scheduledTrains = new List<ScheduledTrain>();
        private bool sorted;
        /// <summary>
        /// -1 means no train has been released yet.
        /// </summary>
        private int dispatchedIdx = -1;

        public ScheduledTrain LastDispatched => dispatchedIdx >= 0 ? scheduledTrains[dispatchedIdx] : null;

        public void AddTrain(ScheduledTrain scheduledTrain)
        {
            scheduledTrains.Add(scheduledTrain);
            GameController.ScheduledTrainRepository.AddTrain(scheduledTrain);
            // The trains not yet released are re-sorted on next use, so one due before trains
            // already released is still returned by NextToPrepare.
            sorted = false;
        }

        public void RemoveTrainsByContract(Contract.Contract contract)
        {
            // Shifts the index back by the number of removed trains at or before it, so it still
            // marks the end of the released prefix. At index 4 with two matching trains among the
            // first five, it becomes 2.
            dispatchedIdx -= scheduledTrains.Take(dispatchedIdx + 1).Count(train => train.Contract != null && train.Contract.Equals(contract));
            scheduledTrains.RemoveAll(train => train.Contract != null && train.Contract.Equals(contract));
        }

        /// <summary>
        /// Releases and discards every train already due at timeOfDay.
        /// </summary>
        public void RewindToTime(TimeSpan timeOfDay)
        {
            while(NextToPrepare(timeOfDay) != null)
            {
            }
        }

        /// <summary>
        /// Returns the next pending train only when its PrepareTime is at or before timeOfDay, and
        /// advances the index. Otherwise it returns null and changes nothing.
        /// </summary>
        public ScheduledTrain NextToPrepare(TimeSpan timeOfDay)
        {
            if (!scheduledTrains.Any())
            {
                return null;
            }
            EnsureSorted();
            if (dispatchedIdx == scheduledTrains.Count - 1)
            {
                return null;
            }

            var scheduledTrain = scheduledTrains[dispatchedIdx + 1];
            if (scheduledTrain.PrepareTime.CompareTo(timeOfDay) > 0)
            {
                return null;
            }

            dispatchedIdx++;
            return scheduledTrain;
        }

        /// <summary>
        /// The filter is lazy: it runs over the list as it stands when enumerated.
        /// </summary>
        public IEnumerable<ScheduledTrain> ByContract(Contract.Contract contract)
        {
            EnsureSorted();
            return scheduledTrains.Where(scheduledTrain => scheduledTrain.Contract != null && scheduledTrain.Contract.Equals(contract));
        }

        public void Clear()
        {
            scheduledTrains.Clear();
            dispatchedIdx = -1;
            sorted = false;
        }

        /// <summary>
        /// Reuses the input if it is already an array, so the sequence is enumerated only once. The
        /// list and the repository then get the same trains.
        /// </summary>
        public void SetTrains(IEnumerable<ScheduledTrain> levelScheduledTrains)
        {
            var trains = levelScheduledTrains as ScheduledTrain[] ?? levelScheduledTrains.ToArray();
            scheduledTrains = new List<ScheduledTrain>(trains);
            GameController.ScheduledTrainRepository.SetTrains(trains);
            sorted = false;
            dispatchedIdx = -1;
        }

        public List<ScheduledTrain> ByStation(Station station, TimeSpan from, TimeSpan to)
        {
            EnsureSorted();
            return scheduledTrains.Where(
                train => train.Visits.Any(visit =>
                    visit.Matches(station, from, to))).ToList();
        }

        /// <summary>
        /// Sorts only the range after dispatchedIdx. List.Sort is unstable, so trains with equal
        /// PrepareTime may swap places.
        /// </summary>
        private void EnsureSorted()
        {
            if (sorted)
                return;
            
            scheduledTrains.Sort(dispatchedIdx + 1, scheduledTrains.Count - dispatchedIdx - 1,
                Comparer<ScheduledTrain>.Create((t1,t2) => t1.PrepareTime.CompareTo(t2.PrepareTime)));
            sorted = true;
        }

        [Serializable]
        public class SavedTimetable
        {
            private readonly int dispatchedIdx;
            private readonly List<ScheduledTrain.SavedScheduledTrainReference> scheduledTrains;
            private readonly bool sorted;
            
            public SavedTimetable(Timetable timetable)
            {
                dispatchedIdx = timetable.dispatchedIdx;
                sorted = timetable.sorted;
                scheduledTrains = timetable.scheduledTrains.Select(train => new ScheduledTrain.SavedScheduledTrainReference(train)).ToList();
            }

            /// <summary>
            /// Each reference is resolved through the repository, which must already hold these
            /// trains.
            /// </summary>
            public void Load(Timetable timetable)
            {
                timetable.dispatchedIdx = dispatchedIdx;
                timetable.sorted = sorted;
                timetable.scheduledTrains = scheduledTrains.Select(reference => reference.Load()).ToList();
            }
        }
    }
}
