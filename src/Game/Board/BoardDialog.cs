using TMPro;
using UnityEngine;

namespace Game.Board {
    /// <summary>
    ///     Creates dialog.
    /// </summary>
    public class BoardDialog : MonoBehaviour {
        /// <summary>
        ///     text displayed in the speech bubble dialog
        /// </summary>
        public TextMeshPro DialogText;
        /// <summary>
        ///     sprite renderer component of speech bubble
        /// </summary>
        public SpriteRenderer SpriteRenderer;

        /// <summary>
        ///     Displays speech bubble close to the position and with text.
        ///     The speech bubble points at the exact position.
        /// </summary>
        /// <param name="pointsTo"> position, where the speech bubble points at</param>
        /// <param name="displayedText"> text displayed in the speech bubble</param>
        public void UpdateContent(Vector3 pointsTo, string displayedText) {
            // set displayed text
            DialogText.SetText(displayedText);
            // recalculate size of the sprite
            DialogText.ForceMeshUpdate();
            // Read after ForceMeshUpdate so the bounds match the new text, not the previous text.
            var boundsSize = DialogText.GetComponent<Renderer>().bounds.size;

            // aims the dialog bubble to the exact point
            var aimAtPoint = new Vector3(pointsTo.x, pointsTo.y, transform.position.z);
            // scales the bubble based on the text size
            SpriteRenderer.size = new Vector2(boundsSize.x + 120, boundsSize.y + 120);
            // Keeps the bubble's own z so its depth is unchanged; only x and y follow the target.
            transform.position = aimAtPoint;
        }
    }
}
