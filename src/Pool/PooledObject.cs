using UnityEngine;

namespace Pool {
    /// <summary>
    /// An object that is borrowed from an <see cref="ObjectPool"/> and returned to it.
    /// </summary>
    public class PooledObject : MonoBehaviour {
        /// <summary>
        /// The pool this instance returns to; set by the pool that created it.
        /// </summary>
        public ObjectPool Pool { get; set; }
        /// <summary>
        /// The pool of instances of this prefab, made on first use and kept, as each
        /// <see cref="ObjectPool.GetPool"/> call makes a new pool.
        /// </summary>
        [System.NonSerialized]
        private ObjectPool poolForPrefab;

        /// <summary>
        /// Called on the prefab: borrows an instance of it from its pool.
        /// </summary>
        public T GetPooledInstance<T>() where T : PooledObject {
            if (poolForPrefab == null) {
                poolForPrefab = ObjectPool.GetPool(this);
            }
            return (T) poolForPrefab.GetObject();
        }

        /// <summary>
        /// Puts this instance back into its pool, or destroys it if it has none.
        /// </summary>
        public void ReturnToPool() {
            if (Pool != null) {
                Pool.AddObject(this);
            } else {
                Destroy(gameObject);
            }
        }
    }
}
