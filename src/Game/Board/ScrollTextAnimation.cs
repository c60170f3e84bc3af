/*
 * Child helper of a pooled ScrollText. Clear resets this object's local y to 0, so a reused text
 * starts from its base height, then returns the parent ScrollText to its pool.
 */
using Pool;
using UnityEngine;

namespace Game.Board
{
    public class ScrollTextAnimation : PooledObject
    {
        private ScrollText scrollText;

        private void Awake()
        {
            scrollText = GetComponentInParent<ScrollText>();
        }

        public void Clear()
        {
            transform.localPosition = new Vector3(transform.localPosition.x, 0, transform.localPosition.z);
            scrollText.ReturnToPool();
        }
    }
}
