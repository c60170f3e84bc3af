/*
 * A board decoration that picks a random sprite and a random quarter-turn rotation when it wakes.
 * It can be placed at a railroad node's board position, and it hides itself when an active
 * object's 2D collider enters its trigger.
 */
using UnityEngine;
using Random = UnityEngine.Random;

namespace Game.Board
{
    public class LongTrackCircuit : MonoBehaviour
    {
        public Sprite[] Sprites;
        public SpriteRenderer SpriteRenderer;

        private void Awake()
        {
            var index = Random.Range(0, Sprites.Length);
            SpriteRenderer.sprite = Sprites[index];
            // Integer Random.Range excludes the upper bound, so the angle is 0, 90, 180 or 270
            // degrees.
            transform.rotation = Quaternion.Euler(0, 0, Random.Range(0,4) * 90);
        }

        public void Init(Railroad.Node node)
        {
            // A node without a board node leaves the position unchanged; otherwise z is fixed at
            // 1.
            if (node.GetBoardNode() == null) return;
            var position = node.GetBoardNode().GetPosition();
            transform.position = new Vector3(position.x, position.y, 1);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (other.gameObject.activeSelf) gameObject.SetActive(false);
        }
    }
}
