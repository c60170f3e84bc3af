/*
 * Shows a small popup with a train's reporting number, in two modes. Hovering a TrainVisit calls
 * Display, and moving the pointer off the popup hides it. DisplayAlert switches it to alert mode
 * with a warning color; in that mode hover calls and pointer exit are ignored until ClearAlert
 * restores the color and hides it. Clicking the popup passes the shown train to the input
 * controller.
 */
using Game.Board;
using Game.Schedule;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Game.Hud.StationDetail
{
    public class TrainPopup : MonoBehaviour, IPointerExitHandler
    {
        public StationDetail StationDetail;
        public Colors Colors;

        public TextMeshProUGUI TrainReportingNumber;
        public Image Image;

        private ScheduledTrain train;
        private ScheduledTrain lastTrain;
        private bool alert;
        private Color originalColor;
        
        private Railroad.Station Station => StationDetail.Station;

        private void Awake()
        {
            // Kept so that ClearAlert can undo the alert color.
            originalColor = Image.color;
        }

        public void Display(ScheduledTrain scheduledTrain, Vector2 position)
        {
            if (alert)
                return;
            
            UpdateInfo(scheduledTrain, position);
        }

        public void DisplayAlert(ScheduledTrain badlyDelayedTrain, Vector2 position)
        {
            alert = true;
            UpdateInfo(badlyDelayedTrain, position);
            Image.color = Colors.TrainWaitingToEnterColor;
        }

        private void UpdateInfo(ScheduledTrain scheduledTrain, Vector2 position)
        {
            gameObject.SetActive(true);
            
            train = scheduledTrain;
            TrainReportingNumber.text = scheduledTrain.ReportingNumber;
            transform.position = position;
        }

        public void ClearAlert()
        {
            var wasAlert = alert;
            alert = false;
            Image.color = originalColor;
            
            // Only an alert popup is hidden here, so a hover popup that is open when the
            // twice-per-second alert check runs stays visible.
            if (wasAlert)
                gameObject.SetActive(false);
        }

        private void Update()
        {
            if (Station == null)
                return;
            
            // The text is refreshed only when the held train changes, and not at all while no
            // station is assigned.
            if (train == null || train.Equals(lastTrain))
                return;

            lastTrain = train;
            TrainReportingNumber.text = train.ReportingNumber;
        }

        [UsedImplicitly]
        public void TrainClicked()
        {
            GameController.Current.InputController.ScheduledTrainClicked(train);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (alert)
                return;
            
            gameObject.SetActive(false);
        }
    }
}
