/*
 * Shows the schedule's reporting number for the assigned train in a child text. SetTrain stores
 * the train and updates the text; a null train leaves the previous text unchanged.
 */
using UnityEngine;

namespace Game.Board
{
    using TMPro;

    public class BoardAutoBlockTrainInfo : MonoBehaviour {

        private TextMeshPro text;

        public Train.Train TrainObject { get; private set; }

        // Use this for initialization
        void Awake () {
            text = GetComponentInChildren<TextMeshPro>();
        }

        public void SetTrain(Train.Train train)
        {
            this.TrainObject = train;
            Refresh();
        }

        private void Refresh()
        {
            if (TrainObject == null)
            {
                return;
            }

            text.SetText(TrainObject.Schedule.ReportingNumber);
        }
    }

}
