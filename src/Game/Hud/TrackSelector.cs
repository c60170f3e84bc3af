/*
 * Drives up to eight station-track buttons, where button index i stands for track number i + 1.
 * Init supplies three callbacks, and Update polls them every frame. Update shows only the tracks
 * the station has, enables the tracks the interactable predicate accepts, and blinks the first
 * enabled highlighted track through a single Blinker. ChooseTrack maps a clicked button back to
 * its track number and hands that number to the click callback. Init must run before the first
 * Update that has a Station with tracks, because Update calls the predicates.
 */
using System;
using System.Collections.Generic;
using Game.Board;
using Game.Railroad;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud
{
    public class TrackSelector : MonoBehaviour
    {
        public List<Button> TrackButtons;
        public Colors Colors;
        public Station Station;
        private UIElements.Blinker blinker;
        /// <summary>
        /// Holds the track number that is blinking, not the button index; -1 means no track is
        /// blinking.
        /// </summary>
        private int blinkingButton = -1;
        /// Track is highlighted if it is in a suggested platform.
        private Predicate<int> trackHighlighted;
        private Action<int> trackClicked;
        /// Track is selectable if it is a selectable platform
        private Predicate<Track> trackInteractable;

        private void Awake() {
            // Adds the Blinker at runtime, so the prefab does not need one.
            blinker = gameObject.AddComponent<UIElements.Blinker>();
        }

        public void Init(Predicate<Track> trackInteractable,
                         Predicate<int> trackHighlighted,
                         Action<int> trackClicked) {
            this.trackInteractable = trackInteractable;
            this.trackHighlighted = trackHighlighted;
            this.trackClicked = trackClicked;
        }

        private void Update() {
            bool blinkingChosen = false;
            // The count of eight buttons is fixed, so TrackButtons needs at least eight entries.
            for (int buttonIndex = 0; buttonIndex < 8; ++buttonIndex) {
                int trackNumber = buttonIndex + 1;
                // With no Station, or no track at this number, the button is hidden.
                if (Station != null && Station.Tracks.ContainsKey(trackNumber)) {
                    var track = Station.Tracks[trackNumber];
                    TrackButtons[buttonIndex].interactable = trackInteractable(track);
                    SetButtonVisibility(TrackButtons[buttonIndex], true);
                    // Only the first highlighted track blinks, as there is one blinker.
                    if (!blinkingChosen && TrackButtons[buttonIndex].interactable
                        && trackHighlighted(trackNumber)) {
                        blinkingChosen = true;
                        // The blinker restarts only when the chosen track changes, so it is not
                        // reset on every frame. If track 3 stays highlighted, later frames skip
                        // this block.
                        if (blinkingButton != trackNumber) {
                            EnsureNotBlinking();
                            blinker.Colorable = new ColorableButton(TrackButtons[buttonIndex], Colors);
                            blinker.EnsureBlinking();
                            blinkingButton = trackNumber;
                        }
                    }
                }
                else {
                    SetButtonVisibility(TrackButtons[buttonIndex], false);
                }
            }
            // No button qualified this frame, so any earlier blinking stops.
            if (! blinkingChosen) {
                EnsureNotBlinking();
            }
        }

        /// <summary>
        /// Used in button's onClick in the editor, do not remove!
        /// </summary>
        /// <param name="button">Button that was clicked.</param>
        [UsedImplicitly]
        public void ChooseTrack(Button button) {
            // A button missing from the list gives IndexOf = -1, so the callback receives track
            // number 0.
            int buttonIndex = TrackButtons.IndexOf(button);
            int trackNumber = buttonIndex + 1;
            trackClicked(trackNumber);
        }

        private void SetButtonVisibility(Component button,
                                         bool visible) {
            // Skips SetActive when the state already matches, which avoids calling it every frame.
            if (button.gameObject.activeSelf == visible) {
                return;
            }
            button.gameObject.SetActive(visible);
        }

        /// <summary>
        ///     Stops currently blinking button if there are any.
        /// </summary>
        public void EnsureNotBlinking() {
            blinker.EnsureNotBlinking();
            blinkingButton = -1;
        }
    }
}
