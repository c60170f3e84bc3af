/*
 * Shows queued score messages one at a time, each fading out over five seconds. Update works as a
 * small state machine. With nothing displayed, it takes the next queued message, sizes the panel
 * to the text and records the start time, or hides the panel if the queue is empty. With a message
 * displayed, it advances the fade. Clicking the panel opens the message's train in DetailPanel.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Serialization;
using TMPro;

namespace Game.Hud
{
    [RequireComponent(typeof(CanvasGroup))]
    public class ScoreMessagePanel : MonoBehaviour
    {
        public TextMeshProUGUI ScoreMessage;
        public DetailPanel DetailPanel;
        private readonly Queue<Message> messagesToDisplay = new Queue<Message>();
        private float animationStarted;
        private Message displayedMessage;

        private void Awake()
        {
        }

        private void Update()
        {
            // displayedMessage is null between messages, which is the only state in which a new
            // message is taken from the queue.
            if (displayedMessage == null) {
                if (messagesToDisplay.Any()) {
                    displayedMessage = messagesToDisplay.Dequeue();
                    ScoreMessage.text = displayedMessage.Text;
                    ScoreMessage.ForceMeshUpdate();  // no idea if this is needed, but without it in reproduces a bug
                    // Sets the panel width to the text's full width plus 20 pixels of padding; for
                    // example, text 180 pixels wide gives a panel 200 pixels wide.
                    GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, ScoreMessage.textBounds.extents.x * 2 + 20);
                    // Real time keeps the fade running while game time is paused or scaled.
                    animationStarted = UnityEngine.Time.realtimeSinceStartup;
                }
                else {
                    Hide();
                }
            }
            else {
                Fade();
            }
        }

        private void Fade() {
            const int fadeTime = 5;
            float timePassed = UnityEngine.Time.realtimeSinceStartup - animationStarted;
            // Alpha falls linearly from 1 to 0 over fadeTime. The message is released and the panel
            // hidden after five seconds, and the next Update picks up the next message.
            if (timePassed > fadeTime) {
                displayedMessage = null;
                Hide();
                return;
            }
            CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
            // Example: after 2 seconds, alpha is 1 - 2/5 = 0.6.
            canvasGroup.alpha = 1.0f - timePassed / fadeTime;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
        }

        private void Hide() {
            CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
            canvasGroup.alpha = 0.0f;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }

        private class Message {
            public readonly Train.Train Train;
            [NotNull] public readonly string Text;

            /// <summary>
            /// Only text is checked. A null train is stored as it is, and OpenTrainDetail then does
            /// nothing for that message.
            /// </summary>
            public Message([NotNull] Train.Train train, [NotNull] string text) {
                if (text == null) {
                    throw new ArgumentNullException(nameof(text));
                }
                Train = train;
                Text = text;
            }
        }

        public void EnqueueMessage(Train.Train train, string message) {
            messagesToDisplay.Enqueue(new Message(train, message));
        }

        /// <summary>
        /// Drops only the queued messages; the one being shown finishes its fade.
        /// </summary>
        public void ClearMessages() {
            messagesToDisplay.Clear();
        }

        [UsedImplicitly]
        public void OpenTrainDetail() {
            // displayedMessage is null between messages, when the panel is hidden and takes no
            // clicks.
            if (displayedMessage.Train == null) {
                return;
            }
            // Opens the train with its station, since showStation defaults to true.
            DetailPanel.ShowTrain(displayedMessage.Train);
        }
    }
}
