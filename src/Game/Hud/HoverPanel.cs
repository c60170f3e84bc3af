/*
 * Shows a tooltip-like panel next to the mouse cursor. ShowMessage waits one second before
 * showing, and ShowMessageImmediately shows at once; both end in SetTextNow. SetTextNow parks the
 * panel off-screen for one frame so its layout can size to the new text, then places it by the
 * cursor and keeps it on screen. The coroutine field holds the pending or running coroutine, so a
 * new message or HideMessage can cancel it.
 */
using System.Collections;
using TMPro;
using UnityEngine;

namespace Game.Hud
{
    /// <summary>
    /// Message display when hovering over buttons and tracks.
    /// </summary>
    public class HoverPanel : MonoBehaviour
    {
        public TextMeshProUGUI Text;
        public GameObject Panel;
        public Canvas Canvas;
        private IEnumerator coroutine;

        private void Awake()
        {
            // Ensures the panel starts hidden and no coroutine is recorded.
            HideMessage();
        }

        public void ShowMessage(string message)
        {
            // Cancels a still-pending delayed message, so an older text cannot appear after the
            // newer one.
            if (coroutine != null)
            {
                HideMessage();
            }
            coroutine = SetText(message);
            StartCoroutine(coroutine);
        }

        public void ShowMessageImmediately(string message) {
            if (coroutine != null)
            {
                HideMessage();
            }
            coroutine = SetTextNow(message);
            StartCoroutine(coroutine);
        }

        private IEnumerator SetText(string message)
        {
            yield return new WaitForSeconds(1.0f);
            yield return SetTextNow(message);
        }

        private IEnumerator SetTextNow(string message)
        {
            Panel.SetActive(true);
            Text.text = message;
            // Parks the panel off-screen while the layout resizes for the new text, so the resize
            // is never seen at the cursor.
            transform.position = new Vector3(-100,
                                             -100,
                                             0);
            yield return new WaitForEndOfFrame();
            // Runs after the frame has ended, when the rect width reflects the new text.
            SetCorrectPosition();
        }

        private void SetCorrectPosition()
        {
            // Offsets the panel 50 pixels left of and 20 pixels below the cursor, then clamps it
            // horizontally. Example: with the mouse at x = 1900, a panel width of 200 and a screen
            // width of 1920, x = 1850; since 1850 + 200 > 1920, x becomes 1920 - 200 - 20 = 1700.
            transform.position = new Vector3(Input.mousePosition.x - 50,
                                             Input.mousePosition.y - 20,
                                             Input.mousePosition.z);

            // don't get to edge of screen
            if (transform.position.x < 0) {
                // Any negative x snaps to a 5-pixel margin from the left edge.
                transform.position = new Vector3(5,
                                                 transform.position.y,
                                                 transform.position.z);
            }
            float panelWidth = ((RectTransform)(transform)).rect.width;
            if (transform.position.x + panelWidth > Screen.width) {
                transform.position = new Vector3(Screen.width - panelWidth - 20,
                                                 transform.position.y,
                                                 transform.position.z);
            }
        }

        public void HideMessage()
        {
            if (coroutine != null)
            {
                // Stopping the coroutine also cancels a delayed message that has not appeared yet.
                StopCoroutine(coroutine);
            }
            coroutine = null;
            Panel.SetActive(false);
        }
    }
}
