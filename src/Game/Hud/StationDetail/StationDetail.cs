/*
 * Fills the station detail panel for whichever station is assigned to Station. Update passes that
 * station to the Timeline every frame, but sets the name and auto-accept toggle only when the
 * station changes. The toggle is editable only in Routing mode and visible only once
 * AutomationAutoAccept is researched. Reset empties the panel, moves it back to x = 0 and hides
 * it.
 */
using System;
using Game.Board;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud.StationDetail
{
    [RequireComponent(typeof(CanvasGroup))]
    public class StationDetail : MonoBehaviour
    {
        [NonSerialized] public Railroad.Station Station;
        
        public TextMeshProUGUI StationName;
        public Toggle AutoAcceptToggle;
        public ResearchController ResearchController;

        public Timeline Timeline;

        private Railroad.Station displayedStation;

        public void Update()
        {
            Timeline.Station = Station;
            
            if (Station == null) return;
            
            // Writing the toggle only on a station change keeps the player's clicks from being
            // overwritten every frame.
            if (Station != displayedStation)
            {
                StationName.text = "Station " + Station.Name;
                AutoAcceptToggle.isOn = Station.AutoAccept;

                displayedStation = Station;
            }

            var inRouting = GameController.Current.CurrentGameMode == GameController.GameMode.Routing;
            
            AutoAcceptToggle.interactable = inRouting;
            AutoAcceptToggle.gameObject.SetActive(ResearchController.HasResearched(ResearchController.Research.AutomationAutoAccept));
        }

        public Schedule.ScheduledTrain MostImportantDisplayedTrain => Timeline.MostImportantDisplayedTrain;

        public void Reset()
        {
            Station = null;
            // Clearing displayedStation makes the labels refresh on the next assignment, even if
            // the same station is shown again.
            displayedStation = null;

            var rectTransform = GetComponent<RectTransform>();
            rectTransform.localPosition = new Vector3(0f, rectTransform.localPosition.y, rectTransform.localPosition.z);
            
            gameObject.SetActive(false);
        }

        [UsedImplicitly]
        public void AutoAcceptContractsChanged()
        {
            Station.AutoAccept = AutoAcceptToggle.isOn;
        }
    }
}
