using System.Collections;
using UnityEngine;

namespace UIElements {
    /// <summary>
    /// This class can make the <see cref="Colorable.CurrentColor"/> in the <see cref="Colorable"/>
    /// attached to the same GameObject blink.
    /// </summary>
    public class Blinker : MonoBehaviour {
        /// <summary>
        /// The <see cref="Colorable"/> that will be blinking.
        /// </summary>
        public Colorable Colorable;
        /// <summary>
        /// Represents whether the blinking coroutine is currently running.
        /// This state is not necessary synchronized with the state of the coroutine.
        /// Keeping track of the state in the code is better than querying the source of truth
        /// (which is the state of the coroutine object) because over this boundary a function call
        /// is required to query the coroutine state.
        /// </summary>
        private bool isBlinking;

        /// <summary>
        /// Makes the <see cref="Colorable.CurrentColor"/> alternate between the <see cref="Colorable.DefaultColor"/>
        /// and <see cref="Colorable.AlternativeColor"/>. Keeps one value for 500 ms.
        /// </summary>
        /// <returns></returns>
        private IEnumerator Blink() {
            while (true) {
                // The cycle is 0.5 s of the alternative colour, then 0.5 s of the default.
                // Starting from any other colour goes straight to the alternative colour, with no
                // default phase first.
                if (Colorable.CurrentColor == Colorable.AlternativeColor) {
                    Colorable.CurrentColor = Colorable.DefaultColor;
                    yield return new WaitForSeconds(.5f);
                }
                Colorable.CurrentColor = Colorable.AlternativeColor;
                yield return new WaitForSeconds(.5f);
            }
        }

        /// <summary>
        /// Makes sure that the blinking coroutine is running.
        /// </summary>
        public void EnsureBlinking() {
            // Without a Colorable the call does nothing and isBlinking stays false.
            if (isBlinking || Colorable == null) return;

            // StopAllCoroutines stops every coroutine on this component, not only Blink.
            StopAllCoroutines(); // Makes sure the blinking coroutine is not running twice in case the function is called more than once in a row.
            // nameof keeps the string in step with the method name if Blink is renamed.
            StartCoroutine(nameof(Blink)); // StartCoroutine takes the function name as a string.
            isBlinking = true;
        }

        /// <summary>
        /// Makes sure that the blinking coroutine is not running.
        /// </summary>
        public void EnsureNotBlinking() {
            if (!isBlinking || Colorable == null) return;

            StopAllCoroutines();
            // The default colour is restored, so stopping partway through a cycle doesn't leave
            // the alternative colour showing.
            Colorable.CurrentColor = Colorable.DefaultColor;
            isBlinking = false;
        }
    }
}
