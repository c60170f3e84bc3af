/*
 * Shows a modal dialog that pauses game time and has a continue button and an optional skip
 * button. The public ShowModalDialog overloads set the button labels and callbacks, then all lead
 * into the private overload. That overload can hide the detail panel, pauses time through
 * TimeController and enables the dialog. ContinueClicked and SkipClicked close the dialog, resume
 * time and run their stored callback once.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Game.Hud
{
    public class ModalDialog : MonoBehaviour
    {
        public GameController GameController;
        public Time.TimeController TimeController;
        public TextMeshProUGUI TitleText;
        public TextMeshProUGUI ContentText;
        public Button SkipButton;
        public TextMeshProUGUI SkipButtonText;
        public TextMeshProUGUI ContinueButtonText;
        public Action ContinueAction;
        public Action SkipAction;

        private void Awake()
        {
            // Starts hidden until one of the ShowModalDialog overloads enables it.
            Disable();
        }

        public void Enable(string title, string txt)
        {
            gameObject.SetActive(true);
            TitleText.text = title;
            ContentText.text = txt;
        }

        public void Disable()
        {
            gameObject.SetActive(false);
        }

        public bool IsEnabled()
        {
            return gameObject.activeSelf;
        }

        public void ShowModalDialog(string title, string text, Action continueAction)
        {
            // This short form always uses the "Continue" label, hides the skip button and hides
            // the detail panel.
            ContinueButtonText.text = "Continue";
            ContinueAction = continueAction;
            SkipButton.gameObject.SetActive(false);
            ShowModalDialog(title, text, true);
        }
        /// <summary>
        /// Shows modal dialog and pauses the game.
        /// 
        /// This dialog can have skip button and both buttons will perform any action
        /// passed in continueAction and skipAction parameters.
        /// </summary>
        public void ShowModalDialog(string title, string text, string continueText, Action continueAction, string skipText = null, Action skipAction = null, bool hideModal = true)
        {
            ContinueButtonText.text = continueText;
            ContinueAction = continueAction;
            // A null or empty skipText hides the skip button. SkipAction is only assigned when the
            // button is visible.
            bool skipButtonVisible = !string.IsNullOrEmpty(skipText);
            SkipButton.gameObject.SetActive(skipButtonVisible);
            if (skipButtonVisible)
            {
                SkipButtonText.text = skipText;
                SkipAction = skipAction;
            }
            ShowModalDialog(title, text, hideModal);
        }

        /// <summary>
        /// Hiding the detail panel is optional, but the game time is paused on every path.
        /// </summary>
        private void ShowModalDialog(string title, string text, bool hideModal) {
            if (hideModal) {
                GameController.HideDetailPanel();
            }
            TimeController.PauseTime();
            Enable(title, text);
        }

        public void ShowModalDialog(string title, string text)
        {
            // With a null action, Continue only closes the dialog and resumes time.
            ShowModalDialog(title, text, null);
        }

        public void ContinueClicked()
        {
            Debug.Log("Modal Continue clicked");
            // The dialog is disabled, the action cleared and time resumed before the action runs,
            // so a dialog the action opens keeps its own action and holds the clock.
            Disable();
            var action = ContinueAction;
            ContinueAction = null;
            TimeController.ResumeTime();
            action?.Invoke();
        }

        public void SkipClicked()
        {
            Debug.Log("Modal Skip clicked");
            // Follows the same order as ContinueClicked, so the skip callback may open another
            // dialog safely.
            Disable();
            var action = SkipAction;
            SkipAction = null;
            TimeController.ResumeTime();
            action?.Invoke();
        }
    }
}
