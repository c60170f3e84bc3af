using System.Collections.Generic;
using UnityEngine;

namespace Pool {
    /// <summary>
    /// Provides instances of objects without using unnecessary allocations.
    /// </summary>
    public class ObjectPool : MonoBehaviour {
        /// <summary>
        /// The prefab this pool provides instances of.
        /// </summary>
        private PooledObject prefab;
        /// <summary>
        /// Objects that are not currently used by the application.
        /// They can be checked out for use or put back into the pool when no longer needed.
        /// </summary>
        private readonly List<PooledObject> availableObjects = new List<PooledObject>();
        /// <summary>
        /// Crates a new Object Pool from given prefab by allocating it to a new game object.
        /// </summary>
        /// <param name="prefab">Prefab that will be pooled.</param>
        /// <returns>The new instance of the initialised <see cref="ObjectPool"/></returns>
        public static ObjectPool GetPool(PooledObject prefab) {
            // Each call creates a separate GameObject and pool, named after the prefab plus "
            // Pool", so callers should keep and reuse the returned pool.
            var pool = new GameObject(prefab.name + " Pool").AddComponent<ObjectPool>();
            pool.prefab = prefab;
            return pool;
        }

        /// <summary>
        /// The method by witch an object is borrowed from the pool.
        /// </summary>
        /// <returns>The newly checked-out <see cref="PooledObject"/></returns>
        public PooledObject GetObject() {
            PooledObject obj;
            // Objects are taken from the end of the list, so RemoveAt shifts nothing. An empty
            // list gives -1 and a new instance is made.
            var lastObjectIndex = availableObjects.Count - 1;
            // If there are any objects in the pool for re-use, take it out and use it.
            if (lastObjectIndex >= 0) {
                obj = availableObjects[lastObjectIndex];
                availableObjects.RemoveAt(lastObjectIndex);
                // Reused objects were deactivated by AddObject and come back with whatever other
                // state they had when returned. New instances are created as children of the pool
                // and know their pool.
                obj.gameObject.SetActive(true);
            }
            // Otherwise instantiate some more objects.
            else {
                // Instantiate parented to the pool.
                obj = Instantiate(prefab, transform, false);
                // To know where to return itself.
                obj.Pool = this;
            }
            return obj;
        }

        /// <summary>
        /// Returns an object back to the pool.
        /// </summary>
        /// <param name="obj">The <see cref="PooledObject"/> that is checked back into this <see cref="ObjectPool"/> from the borrowing script.</param>
        public void AddObject(PooledObject obj) {
            // The list accepts anything and never checks for duplicates. An object added twice
            // would be handed out to two borrowers.
            obj.gameObject.SetActive(false);
            availableObjects.Add(obj);
        }
    }
}
