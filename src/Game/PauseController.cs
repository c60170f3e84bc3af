/*
 * Runs the pause menu. Opening it pauses time and activates its GameObject, and closing it resumes
 * time and hides it. While the menu is active, Update checks every frame whether saving and
 * loading are allowed and whether a save exists, and sets the button states and save time to
 * match. Saves and loads all use the single slot "game". Loading is deferred by one fixed update
 * before it runs and closes the menu.
 */
using System.Collections;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game
{
    public class PauseController : MonoBehaviour
    {
        /// <summary>
        /// Every save and load uses this one slot.
        /// </summary>
        private const string SaveName = "game";
        public Time.TimeController TimeController;
        public GameController GameController;
        
        public Button SaveButton;
        public Button LoadButton;
        public TextMeshProUGUI LastSavedTime;
        public TextMeshProUGUI SaveText;
        public TextMeshProUGUI LoadText;
        public TextMeshProUGUI LoadTextLast;
        
        private bool shown;

        /// <summary>
        /// Starts hidden. Unity calls Update only while the object is active, so the button checks
        /// run only while the menu is open.
        /// </summary>
        private void Awake()
        {
            gameObject.SetActive(false);
        }

        private void Update()
        {
            // Both buttons stay disabled while GameController forbids saving and loading.
            if (!GameController.CanSaveLoad())
            {
                SaveButton.enabled = false;
                LoadButton.enabled = false;
                return;
            }

            SaveButton.enabled = true;
            if (!GameController.SaveGameExist(SaveName))
            {
                LoadButton.enabled = false;
                LastSavedTime.text = "none";
                return;
            }

            LoadButton.enabled = true;
            // "g" is the general short date and time pattern, which depends on the current
            // culture.
            LastSavedTime.text = string.Format("{0:g}", GameController.GetSaveGameTime(SaveName));
        }

        public void TogglePauseMenu()
        {
            if (shown)
            {
                ClosePauseMenu();
            }
            else
            {
                ShowPauseMenu();
            }
        }

        private void ShowPauseMenu()
        {
            TimeController.PauseTime();
            gameObject.SetActive(true);
            shown = true;
            // Unity stops coroutines when the object is deactivated, so a "Saved" label could be
            // left over from an earlier opening. It is reset here.
            SaveText.text = "Save";
        }

        [UsedImplicitly]
        public void ClosePauseMenu()
        {
            TimeController.ResumeTime();
            gameObject.SetActive(false);
            shown = false;
        }

        [UsedImplicitly]
        public void Quit()
        {
            Application.Quit();
        }

        [UsedImplicitly]
        public void Save()
        {
            GameController.Save(SaveName, true);
            StartCoroutine(UpdateSaveText());
        }

        IEnumerator UpdateSaveText()
        {
            SaveText.text = "Saved";
            // The "Saved" label is shown for two seconds before it reverts.
            yield return new WaitForSeconds(2);
            SaveText.text = "Save";
        }
        
        [UsedImplicitly]
        public void Load()
        {
            StartCoroutine(LoadLevel());
        }

        IEnumerator LoadLevel()
        {
            LoadText.text = "Loading...";
            LoadTextLast.gameObject.SetActive(false);
            
            // The load is deferred until after the next fixed update instead of running inside the
            // button click.
            yield return new WaitForFixedUpdate();
            GameController.Load(SaveName);
            ClosePauseMenu();
            
            LoadText.text = "Load";
            LoadTextLast.gameObject.SetActive(true);
            yield return null;
        }
    }
}
