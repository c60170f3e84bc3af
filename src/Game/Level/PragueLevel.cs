/*
 * Sets up an endless level with economy scoring and contracts, starting from an empty timetable.
 * Start places three free locomotives, records their reporting numbers, and subscribes to board
 * events. Two hints are shown once each: one when the player opens a free locomotive's details,
 * and one when a train with no control post at its front is reversed near a free locomotive. Both
 * hints and the right-click handler share the dialogUp flag and the set of numbers. Save and Load
 * carry these between sessions.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using UnityEngine;

namespace Game.Level
{
    public class PragueLevel : LevelDefinition
    {
        private readonly GameController gameController;
        /// <summary>
        /// Holds the reporting numbers of the locomotives placed in Start. The event handlers use
        /// it to recognise those locomotives.
        /// </summary>
        private readonly HashSet<string> freeLocomotiveNumbers = new HashSet<string>();
        /// <summary>
        /// True only while a hint dialog is shown, so a right-click hides the dialog only when
        /// there is one.
        /// </summary>
        private bool dialogUp;

        public PragueLevel(GameController gameController) {
            this.gameController = gameController;
        }

        public string Name => "prague";
        public bool IsEndless => true;
        public bool IsBuildingEnabled => false;
        public ScoringModel ScoringModel => ScoringModel.ECONOMY;
        public int InitialScore => 0;
        public bool ContractsEnabled => true;
        public bool ConfirmEachContract => true;
        public bool SaveLoadPossible => true;

        /// <summary>
        /// Starts with no scheduled trains.
        /// </summary>
        public List<ScheduledTrain> CreateTimetable(Dictionary<string, Station> stations) {
            return new List<ScheduledTrain>();
        }

        public void Start() {
            gameController.GameBoard.ActivateAll();
            // Cleared first so that running Start again does not keep numbers from an earlier run.
            freeLocomotiveNumbers.Clear();
            freeLocomotiveNumbers.Add(
                gameController.SpawnFreeLocomotive(GameController.StationRepository.GetStationByName("Liben").Tracks[4],
                    RailroadDirection.West).Schedule.ReportingNumber);
            freeLocomotiveNumbers.Add(
                gameController.SpawnFreeLocomotive(
                        GameController.StationRepository.GetStationByName("Wilson Station").Tracks[4],
                        RailroadDirection.East)
                    .Schedule.ReportingNumber);
            freeLocomotiveNumbers.Add(
                gameController.SpawnFreeLocomotive(
                        GameController.StationRepository.GetStationByName("Vrsovice").Tracks[3], RailroadDirection.East)
                    .Schedule.ReportingNumber);
            // Both right-click and disabled routing go to the same handler, which hides an open
            // hint.
            EventManager.StartListening("trainDetailShown", TrainInfoShown, true);
            EventManager.StartListening("nothingRightClicked", RightClicked, true);
            EventManager.StartListening("routingDisabled", RightClicked, true);
            EventManager.StartListening("trainDirectionChanged", TrainDirectionChanged, true);
        }

        /// <summary>
        /// Shows the free-locomotive hint at the train's head, then unsubscribes, so this hint
        /// appears at most once per Start. A train with no schedule looks up null in the set and
        /// finds no match.
        /// </summary>
        private void TrainInfoShown(object[] attributes) {
            var train = (Train.Train) attributes[0];
            if (train == null) return;
            if (!freeLocomotiveNumbers.Contains(train.Schedule?.ReportingNumber)) return;
            gameController.DisplayBoardDialog(train.Head.GetBoardNode().GetPosition(),
                "This is a free locomotive. You can use it for pulling trains with their original locomotive" +
                " at the opposite end.\n\nRight-click to blank space to hide this hint!");
            dialogUp = true;
            EventManager.StopListening("trainDetailShown", TrainInfoShown);
        }

        /// <summary>
        /// Stays subscribed. When no hint is up, it does nothing.
        /// </summary>
        private void RightClicked(object[] attributes) {
            if (dialogUp) {
                gameController.HideBoardDialog();
                dialogUp = false;
            }
        }

        private void TrainDirectionChanged(object[] attributes) {
            var train = (Train.Train) attributes[0]; //function is called after the direction has already changed
            // Trains whose first vehicle has a control post get no hint.
            if (train.Vehicles.First().HasControlPost) return;
            var track = train.Head as Track;
            if (track == null) return;
            // The direction has already changed, so the end point ahead is checked. For example, a
            // train now heading East checks EndPoints[1]. The hint is skipped if that end point is
            // not a Semaphore.
            var semaphore = (train.Direction == RailroadDirection.East
                ? track.EndPoints[1]
                : track.EndPoints[0]) as Semaphore;
            if (semaphore == null) return;
            // Picks the first reachable track from that semaphore that holds a train whose
            // reporting number is in the free-locomotive set.
            var destination = gameController.Interlocking
                .GetPossibleDestinations(semaphore, true)
                .OfType<Track>()
                .FirstOrDefault(t => t.Trains.Any(tr => freeLocomotiveNumbers.Contains(tr.Schedule?.ReportingNumber)));
            if (destination == null) return;
            gameController.DisplayBoardDialog(destination.GetBoardNode().GetPosition(),
                "Use this locomotive for pulling the train, it will go faster. Create shunting route" +
                " for the locomotive to the occupied track. It will attach to the train automatically.\n\n" +
                "Press & hold 'Ctrl' to enter shunting mode while creating the route to the occupied track!"
            );
            dialogUp = true;
            // Turns the train back to the direction it had before the change. The handler then
            // unsubscribes, so this hint appears at most once.
            train.ChangeDirection();
            EventManager.StopListening("trainDirectionChanged", TrainDirectionChanged);
        }

        public LevelDefinitionState Save() {
            // A copy is saved, so Load can clear the level's set and still read the saved numbers.
            return new PragueLevelDefinitionState(dialogUp, new HashSet<string>(freeLocomotiveNumbers));
        }

        /// <summary>
        /// Throws InvalidCastException for any other state type. The saved numbers are copied into
        /// the existing readonly set.
        /// </summary>
        public void Load(LevelDefinitionState state) {
            var pragueState = (PragueLevelDefinitionState) state;
            dialogUp = pragueState.dialogUp;
            freeLocomotiveNumbers.Clear();
            pragueState.freeLocomotivesNumbers.ForEach(freeLocomotiveNumber
                => freeLocomotiveNumbers.Add(freeLocomotiveNumber));
        }

        /// <summary>
        /// Nested private state for this level. It holds the hint flag and the set of
        /// free-locomotive numbers.
        /// </summary>
        [System.Serializable]
        private class PragueLevelDefinitionState : LevelDefinitionState
        {
            public readonly bool dialogUp;
            public readonly HashSet<string> freeLocomotivesNumbers;

            public PragueLevelDefinitionState(bool dialogUp, HashSet<string> freeLocomotivesNumbers) {
                this.dialogUp = dialogUp;
                this.freeLocomotivesNumbers = freeLocomotivesNumbers;
            }
        }
    }
}
