/*
 * The serializable form of a set route, with every node kept as a SavedNodeReference. Load looks
 * each node up by name and builds a Path that carries the saved released nodes, so the
 * interlocking can reserve it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game.Railroad
{
    [Serializable]
    public class SavedPath
    {
        private readonly SavedNodeReference origin;
        private readonly SavedNodeReference destination;
        private readonly SavedNodeReference nextSemaphore;
        private readonly List<SavedNodeReference> route;
        private readonly List<SavedNodeReference> deallocated;
        [NonSerialized] private readonly Path original;

        public SavedPath(Path path)
        {
            origin = new SavedNodeReference(path.Origin);
            destination = new SavedNodeReference(path.Destination);
            // Routes that end at a sink have no next signal, so nothing is stored and Load gives
            // null.
            if (path.NextSemaphore != null)
            {
                nextSemaphore = new SavedNodeReference(path.NextSemaphore);
            }

            route = path.Route.Select(node => new SavedNodeReference(node)).ToList();
            deallocated = path.Deallocated.Select(node => new SavedNodeReference(node)).ToList();
            original = path;
        }

        public Path Load()
        {
            // The as casts give null when the node found is not of the expected kind.
            Semaphore next = nextSemaphore?.GetNode() as Semaphore;
            return new Path(
                origin.GetNode() as Semaphore,
                destination.GetNode() as Connection,
                route.Select(node => node.GetNode()).ToList(),
                deallocated.Select(node => node.GetNode()).ToList(),
                next
            );
        }
    }
}
