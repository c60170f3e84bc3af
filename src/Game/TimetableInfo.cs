/*
 * Shows the number of trains still to dispatch in a TextMeshPro text field.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;

namespace Game
{
    public class TimetableInfo: MonoBehaviour
    {
        public TextMeshProUGUI Text;

        public void SetRemainingTrains(int count)
        {
            Text.SetText("Trains to dispatch: {0}", count);
        }
    }
}
