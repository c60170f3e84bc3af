/*
 * Keeps items in FIFO queues per integer priority inside a SortedDictionary. Dequeue returns the
 * oldest item with the lowest priority number and drops emptied buckets. It returns default when
 * empty, while PeekPriority throws.
 */
using System.Collections.Generic;
using System.Linq;

public class PriorityQueue<T> {

    SortedDictionary<int, Queue<T>> queue = new SortedDictionary<int, Queue<T>>();
    public void Add (T item, int priority) {
        if (!queue.ContainsKey (priority)) {
            queue[priority] = new Queue<T>();
        }
        queue[priority].Enqueue (item);
    }

    public int PeekPriority ()
    {
        return queue.First ().Key;
    }

    public T Dequeue () {
        if (!queue.Any ()) {
            return default(T);
        }

        var first = queue.First ();
        T item = first.Value.Dequeue ();

        if (!first.Value.Any ()) {
            queue.Remove (first.Key);
        }

        return item;
    }

    public bool IsEmpty () {
        return !queue.Any (pair => pair.Value.Any());
    }
}
