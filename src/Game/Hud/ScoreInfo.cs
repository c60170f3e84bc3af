/*
 * Holds the score label and a log of score messages. Each message can go into the messages log,
 * which Resume joins with newlines, be shown as a fading popup through ScoreMessagePanel, or both,
 * depending on which method is called. Enable and Disable switch the CanvasGroup's visibility, its
 * raycasts and its interaction together with the GameObject's active state.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace Game.Hud
{
    public class ScoreInfo : MonoBehaviour
    {
        public TextMeshProUGUI ScoreText;
        public ScoreMessagePanel ScoreMessagePanel;
        private readonly List<string> messages = new List<string>();
        private int score,
                    lastTimeInSeconds;

        /// <summary>
        /// Joins the log with newlines: a log of "a" and "b" gives "a\nb", and an empty log gives
        /// an empty string.
        /// </summary>
        public string Resume { get { return String.Join("\n", messages.ToArray()); } }

        public string Text {
            set { ScoreText.text = value; }
        }

        private void Awake()
        {
        }

        /// <summary>
        /// Clears the log and the panel's pending queue. A message the panel is already showing
        /// still fades out.
        /// </summary>
        public void ClearMessages() {
            messages.Clear();
            ScoreMessagePanel.ClearMessages();
        }

        public void Enable() {
            CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
            canvasGroup.alpha = 1.0f;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
            gameObject.SetActive(true);
        }

        public void Disable() {
            CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
            canvasGroup.alpha = 0.0f;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Adds to the log and queues the message for popup display.
        /// </summary>
        public void DisplayAndAddMessage(Train.Train train, string message) {
            messages.Add(message);
            ScoreMessagePanel.EnqueueMessage(train, message);
        }

        /// <summary>
        /// Logs the message without showing it; the train argument is not used.
        /// </summary>
        public void AddMessage(Train.Train train, string message) {
            messages.Add(message);
        }

        /// <summary>
        /// Shows the message without adding it to the log.
        /// </summary>
        public void DisplayMessage(Train.Train train, string message) {
            ScoreMessagePanel.EnqueueMessage(train, message);
        }
    }
}
