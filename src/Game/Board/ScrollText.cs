/*
 * Floating text drawn from an object pool. Each ShowText call takes an instance from the given
 * prefab's pool, sets its text, starts either the normal or the slower rise animation on its
 * Animator, and positions it. ScrollTextAnimation later returns the instance to the pool.
 */
using Pool;
using UnityEngine;

namespace Game.Board
{
    public class ScrollText : PooledObject
    {
        public TMPro.TextMeshPro Text;
        public Animator Animator;

        public static ScrollText ShowText(string text, Vector3 position, bool slower = false)
        {
            // Uses the scroll text prefab held by the current GameController.
            return ShowText(GameController.Current.ScrollTextPrefab, text, position, slower);
        }

        public static ScrollText ShowText(ScrollText prefab, string text, Vector3 position, bool slower = false)
        {
            var instance = prefab.GetPooledInstance<ScrollText>();
            if (slower)
                instance.SetTextSlower(text);
            else
                instance.SetText(text);
            // The Vector3 overload uses the position as given. The Vector2 overload below scales
            // it through GameBoard and keeps the current elevation (z).
            instance.transform.localPosition = position;
            return instance;
        }

        public static ScrollText ShowText(ScrollText prefab, string text, Vector2 position, bool slower = false)
        {
            var instance = prefab.GetPooledInstance<ScrollText>();
            if (slower)
                instance.SetTextSlower(text);
            else
                instance.SetText(text);
            instance.transform.localPosition = GameBoard.ScalePoint(position, -instance.transform.localPosition.z);
            return instance;
        }

        public void SetText(string text)
        {
            Text.SetText(text);
            // The Animator must have states named ScrollTextUp and ScrollTextUpSlower.
            Animator.Play("ScrollTextUp");
        }

        public void SetTextSlower(string text)
        {
            Text.SetText(text);
            Animator.Play("ScrollTextUpSlower");
        }
    }
}
