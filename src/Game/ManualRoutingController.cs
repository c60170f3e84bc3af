/*
 * Allocates routes by hand, toggling semaphores on and off. An allocated semaphore marks every
 * node on its path to the next semaphore as Allocated. Deallocating frees that path and then
 * reapplies every remaining allocated semaphore, so nodes shared with other routes become
 * Allocated again. The allocatedSemaphores list is the shared state, and
 * RefreshSemaphoreAllocation both prunes it and reapplies it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using UnityEngine;

namespace Game
{
    public class ManualRoutingController : MonoBehaviour
    {
        /// <summary>
        /// Holds the semaphores whose routes are currently applied. Entries whose state was changed
        /// elsewhere are pruned on refresh.
        /// </summary>
        private readonly List<Semaphore> allocatedSemaphores = new List<Semaphore>();

        /// <summary>
        /// Toggles between Free and Allocated. It ignores non-acting semaphores, semaphores missing
        /// a West or East neighbour, and any other state.
        /// </summary>
        public void AllocateSemaphore(Semaphore semaphore)
        {
            if (!semaphore.IsActing)
            {
                return;
            }
            
            if (semaphore.West == null || semaphore.East == null)
            {
                return;
            }

            if (semaphore.AllocationState == Node.State.Allocated)
            {
                semaphore.AllocationState = Node.State.Free;
                DeallocatePath(semaphore);
            } else if (semaphore.AllocationState == Node.State.Free)
            {
                semaphore.AllocationState = Node.State.Allocated;
                AllocateNewSemaphore(semaphore);
            }
            
        }
        
        /// <summary>
        /// Only ever frees. A semaphore that is already Free is left as it is.
        /// </summary>
        public void DeallocateSemaphore(Semaphore semaphore)
        {
            if (!semaphore.IsActing)
            {
                return;
            }
            
            if (semaphore.AllocationState == Node.State.Allocated)
            {
                semaphore.AllocationState = Node.State.Free;
                DeallocatePath(semaphore);
            }
        }

        private void AllocateNewSemaphore(Semaphore semaphore)
        {
            allocatedSemaphores.Add(semaphore);
            // Refreshing reapplies every listed route, including the one just added.
            RefreshSemaphoreAllocation();
        }
        
        public void RefreshSemaphoreAllocation()
        {
            // Drops semaphores that are no longer Allocated, for example ones freed by
            // DeallocateSemaphore or by other code.
            allocatedSemaphores.RemoveAll(semaphore => semaphore.AllocationState != Node.State.Allocated);
            allocatedSemaphores.ForEach(semaphore =>
            {
                Node previous = null;
                foreach (var node in semaphore.PathToNextSemaphore())
                {
                    // The walk stops at the first node MakeAllocation rejects. Nodes already
                    // marked earlier on that path stay marked.
                    if (!MakeAllocation(node, previous, Node.State.Allocated))
                    {
                        return;
                    }

                    previous = node;
                }
            });
        }

        public void Clear()
        {
            allocatedSemaphores.Clear();
        }
        
        /// <summary>
        /// Frees every node on the path and ignores the results. The refresh that follows re-marks
        /// nodes still used by other allocated routes.
        /// </summary>
        private void DeallocatePath(Semaphore semaphore)
        {
            Node previous = null;
            foreach (var node in semaphore.PathToNextSemaphore())
            {
                MakeAllocation(node, previous, Node.State.Free);
                previous = node;
            }

            allocatedSemaphores.Remove(semaphore);
            RefreshSemaphoreAllocation();
        }

        /// <summary>
        /// Returns false, which ends the walk, for nodes that are neither Free nor Allocated and
        /// for switches not connected to the previous node. A semaphore facing away from the
        /// previous node is left unchanged but the walk continues. Otherwise the node gets
        /// newState.
        /// </summary>
        private static bool MakeAllocation(Node node, Node previous, Node.State newState)
        {
            if (node.AllocationState != Node.State.Free && node.AllocationState != Node.State.Allocated)
            {
                return false;
            }

            Semaphore nodeSemaphore = node as Semaphore;
            if (nodeSemaphore != null && previous != null && !nodeSemaphore.IsActingFrom(previous as Connection))
            {
                return true;
            }
            
            Switch nodeSwitch = node as Switch;
            if (nodeSwitch != null && previous != null && !nodeSwitch.Connected.Contains(previous))
            {
                return false;
            }
            
            node.AllocationState = newState;
            return true;
        }
        
        [Serializable]
        public class SavedManualRoutingController
        {
            private readonly List<SavedNodeReference> allocatedSemaphores;
            /// <summary>
            /// Not serialized, so only the semaphore references are saved.
            /// </summary>
            [NonSerialized] private readonly ManualRoutingController original;

            public SavedManualRoutingController(ManualRoutingController manualRoutingController)
            {
                // Null entries are filtered out before references are created.
                allocatedSemaphores = manualRoutingController.allocatedSemaphores
                    .Where(semaphore => semaphore != null)
                    .Select(semaphore => new SavedNodeReference(semaphore)).ToList();
                original = manualRoutingController;
            }

            /// <summary>
            /// Rebuilds the list from the saved references, keeping only those that resolve to
            /// Semaphores. Each one is marked Allocated, and then a single refresh re-marks their
            /// paths.
            /// </summary>
            public void Load(ManualRoutingController manualRoutingController)
            {
                manualRoutingController.allocatedSemaphores.Clear();
                allocatedSemaphores.Select(savedNodeReference => savedNodeReference.GetNode()).OfType<Semaphore>().
                    ForEach(semaphore =>
                    {
                        semaphore.AllocationState = Node.State.Allocated;
                        manualRoutingController.allocatedSemaphores.Add(semaphore);
                    });
                
                manualRoutingController.RefreshSemaphoreAllocation();
            }
        }
    }
}
