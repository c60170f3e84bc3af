/*
 * Holds the railway's candidate routes between signals and the routes that are currently set, and
 * reserves or releases the nodes along them. InterlockingBuilder fills PossiblePaths. The query
 * methods filter those candidates by origin and by what CanUseForRouting or CanUseForBuilding
 * allows, and CreatePath reserves one by marking its nodes and throwing its switches. Nodes report
 * their own release through DeallocateNode, which drops a set route once every node in it has been
 * released. SavedInterlocking stores only the set routes and reserves them again on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Train;
using UnityEngine;
using UnityEngine.Serialization;

namespace Game.Railroad
{
    public class Interlocking : MonoBehaviour
    {
        /// <summary>
        /// Candidate routes, filled from outside by InterlockingBuilder.Build; the reference is
        /// fixed but the contents change, and Clear empties them.
        /// </summary>
        public readonly List<Path> PossiblePaths = new List<Path>();
        /// <summary>
        /// Routes currently set, either copies made by CreatePath or loaded ones; each stays here
        /// until all of its route nodes have been released.
        /// </summary>
        private List<Path> createdPaths = new List<Path>();

        /// <summary>
        /// The same destination can appear more than once when several candidate routes from this
        /// signal end on it.
        /// </summary>
        public List<Connection> GetPossibleDestinations(Semaphore origin, bool shunting)
        {
            return PossiblePaths
                .Where(path => path.Origin == origin && path.CanUseForRouting(shunting))
                .Select(path => path.Destination)
                .ToList();
        }

        public List<Connection> GetPossibleBuildDestinations(Semaphore origin)
        {
            return PossiblePaths
                .Where(path => path.Origin == origin && path.CanUseForBuilding())
                .Select(path => path.Destination)
                .ToList();
        }

        /// <summary>
        /// Tries the candidates with these end nodes from shortest to longest track length and
        /// returns the first usable one, or null when none is usable.
        /// </summary>
        public Path GetPath(Node origin, Node destination, bool shunting)
        {
            return PossiblePaths
                .Where(path => path.Origin == origin && path.Destination == destination)
                .OrderBy(path => path.Length)
                .FirstOrDefault(path => path.CanUseForRouting(shunting));
        }

        /// <summary>
        /// Unlike GetPath there is no ordering, so the first matching candidate that still has an
        /// inactive node wins.
        /// </summary>
        public Path GetPathForBuild(Node origin, Node destination)
        {
            return PossiblePaths
                .Where(path => path.Origin == origin && path.Destination == destination)
                .FirstOrDefault(path => path.CanUseForBuilding());
        }

        public Path CreatePath(Semaphore origin, Connection destination, bool shunting)
        {
            var path = GetPath(origin, destination, shunting);
            if (path == null)
            {
                return null;
            }

            // A fresh copy is reserved and tracked so that it has its own Deallocated list, while
            // the candidate returned below stays unchanged in PossiblePaths.
            Path createdPath = new Path(origin, destination, path.Route, path.NextSemaphore);
            AllocatePath(createdPath);
            createdPaths.Add(createdPath);
            // With shunting, GetPath only returns paths whose destination is a Track, so the casts
            // below hold.
            if (shunting)
            {
                (destination as Track).AllocationState = Node.State.Shunting;
                (destination as Track).UpdateShunting();
            }

            return path;
        }

        public void DeallocateNode(Node node)
        {
            // Only the first set route that contains the node is updated.
            Path path = createdPaths.FirstOrDefault(p => p.Route.Contains(node));
            if (path == null)
            {
                return;
            }

            path.DeallocateNode(node);
            // Example: a route of four nodes is dropped after its fourth recorded release.
            if (path.Deallocated.Count == path.Route.Count)
            {
                createdPaths.Remove(path);
            }
        }

        static private void AllocatePath(Path path)
        {
            // The nodes a reloaded route had released, taken before the loop: a signal that the
            // loop frees below is then not freed again, which would switch it back on.
            List<Node> deallocated = new List<Node>(path.Deallocated);
            for (int i = 0; i < path.Route.Count; i++)
            {
                Node node = path.Route[i];

                // Every route node, the origin signal included, is marked Allocated first.
                node.AllocationState = Node.State.Allocated;

                if (node is Switch switchNode)
                {
                    // A switch never sits at index zero because the route starts at its origin
                    // signal, so the previous entry exists.
                    Node previous = path.Route[i - 1];
                    Node next = i + 1 >= path.Route.Count ? path.Destination : path.Route[i + 1];

                    switchNode.SetConnected((Connection) previous, (Connection) next);
                }
                else if (node is Semaphore)
                {
                    Semaphore semaphore = node as Semaphore;
                    // A signal inside the route that does not act for traffic from the previous
                    // connection is switched off and freed.
                    if (i != 0)
                    {
                        Node previous = path.Route[i - 1];
                        if (!semaphore.IsActingFrom((Connection) previous))
                        {
                            semaphore.AllocationState = Node.State.Free;
                            semaphore.IsActing = false;
                        }
                    }
                }
            }

            // Freeing signals in the loop goes through Node.AllocationState and DeallocateNode,
            // which can record them in a tracked route; the list is reset so that only the nodes
            // freed next are recorded.
            path.Deallocated = new List<Node>();

            // Freeing the saved nodes records them again through DeallocateNode, in the first
            // tracked route whose path contains them.
            foreach (Node node in deallocated)
            {
                node.AllocationState = Node.State.Free;
            }
        }

        public Path DeallocatePath(Semaphore semaphore)
        {
            // Only an allocated, acting signal has a set block to cancel; in any other state the
            // method returns null.
            if (semaphore.AllocationState != Node.State.Allocated || !semaphore.IsActing)
            {
                return null;
            }

            List<Node> pathToNextBlock = semaphore.PathToNextSemaphore();
            // A train anywhere inside the block stops the cancellation, and all states are left
            // untouched.
            if (pathToNextBlock.Any(node => node.AllocationState == Node.State.Occupied))
            {
                return null;
            }

            pathToNextBlock.Where(node => node.AllocationState == Node.State.Allocated || node.AllocationState == Node.State.Free)
                .ForEach(node => node.AllocationState = Node.State.Free);
            // A shunting track holding exactly one train goes back to plain Occupied.
            pathToNextBlock.OfType<Track>()
                .Where(track => track.AllocationState == Node.State.Shunting && track.Trains.Count == 1)
                .ForEach(track =>
                {
                    track.AllocationState = Node.State.Occupied;
                    track.UpdateShunting();
                });

            // The returned route describes the cancelled block, ends at its last connection, and
            // carries no next signal.
            return new Path(
                semaphore,
                pathToNextBlock.OfType<Connection>().Last(),
                pathToNextBlock,
                null
            );
        }

        public void Clear()
        {
            PossiblePaths.Clear();
            createdPaths.Clear();
        }

        [Serializable]
        public class SavedInterlocking
        {
            /// <summary>
            /// Only the set routes are saved; PossiblePaths is not.
            /// </summary>
            private readonly List<SavedPath> createdPaths;

            public SavedInterlocking(Interlocking interlocking)
            {
                createdPaths = interlocking.createdPaths.Select(path => new SavedPath(path)).ToList();
            }

            public void Load(Interlocking interlocking)
            {
                // The list is replaced before the routes are reserved, so that DeallocateNode
                // calls made during AllocatePath can find these routes.
                interlocking.createdPaths = createdPaths.Select(path => path.Load()).ToList();
                interlocking.createdPaths.ForEach(AllocatePath);
            }
        }
    }
}
