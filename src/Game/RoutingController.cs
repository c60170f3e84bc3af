/*
 * Handles the player's route setting. Picking an active semaphore selects it and highlights the
 * destinations the Interlocking reports for it. While the selection lasts, Update recomputes those
 * destinations every frame, with the left Control key passed as a modifier. Picking a connection
 * then asks the Interlocking for a path, refreshes the board nodes on its route and raises
 * "pathCreated". A non-manual next semaphore is selected automatically so routing can continue
 * from it. The selection, the highlighted destinations and the board visuals must be cleared
 * together, which ClearSelection does.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Railroad;
using UnityEngine;

namespace Game
{
    public class RoutingController : MonoBehaviour
    {
        public Interlocking Interlocking;

        [SerializeField] private Semaphore selectedSemaphore;
        [SerializeField] private List<Connection> possibleDestinations;

        private void Update()
        {
            if (selectedSemaphore != null)
            {
                UpdatePossibleDestinations();
            }
        }

        public void NodeSelectedForRoute(Semaphore newSelectedSemaphore)
        {
            // Only active semaphores that are acting can start a route.
            if (!newSelectedSemaphore.Active) return;
            if (!newSelectedSemaphore.IsActing) return;
            // The previous selection is cleared first so that its highlights and selected state
            // are removed from the board.
            if (selectedSemaphore != null)
            {
                ClearSelection();
            }

            selectedSemaphore = newSelectedSemaphore;
            UpdatePossibleDestinations();
            selectedSemaphore.BoardSemaphore.Select();
        }

        public void NodeSelectedForRoute(Connection connection)
        {
            if (!connection.Active) return;
            // A click on a connection without a selected semaphore just clears the selection.
            if (selectedSemaphore != null && possibleDestinations != null)
            {
                // Holding left Control while clicking is passed to CreatePath as the modifier. It
                // is the same flag used when listing destinations.
                var path = Interlocking.CreatePath(selectedSemaphore, connection, ModifKeyPressed());
                if (path == null)
                {
                    return;
                }

                var route = path.Route;
                if (route == null) return;

                ClearSelection();

                // Selection chains onward: if the path ends at a non-manual semaphore, that
                // semaphore becomes the new selection, ready for the next leg.
                if (path.NextSemaphore != null && path.NextSemaphore.Type != Semaphore.SemaphoreType.Manual)
                {
                    NodeSelectedForRoute((path.NextSemaphore));
                }

                // Refreshes each board node on the route so the board shows the new allocation.
                // Nodes without a board node are skipped.
                route.Select(n => n.GetBoardNode()).Where(boardNode => boardNode != null)
                    .ForEach(boardNode => boardNode.Refresh());

                EventManager.TriggerEvent("pathCreated", path);
            }
            else
            {
                ClearSelection();
            }
        }

        public void ClearSelection(bool notify = false)
        {
            RemovePossibleDestinationHighlight();
            // "routingDisabled" is raised only when notify is true and a semaphore was actually
            // selected.
            if (selectedSemaphore != null)
            {
                selectedSemaphore.BoardSemaphore.Deselect();
                if (notify)
                {
                    EventManager.TriggerEvent("routingDisabled");
                }
            }


            selectedSemaphore = null;
            possibleDestinations = null;
        }

        /// <summary>
        /// Drops the state without touching board visuals, unlike ClearSelection.
        /// </summary>
        public void Clear()
        {
            selectedSemaphore = null;
            possibleDestinations = null;
        }

        private void UpdatePossibleDestinations()
        {
            var newPossibleDestinations = Interlocking.GetPossibleDestinations(selectedSemaphore, ModifKeyPressed());
            // Re-highlights only when the destination set changes, compared by count and
            // membership with order ignored. This avoids redrawing every frame.
            if (possibleDestinations == null || possibleDestinations.Count != newPossibleDestinations.Count ||
                !possibleDestinations.All(newPossibleDestinations.Contains))
            {
                RemovePossibleDestinationHighlight();
                possibleDestinations = newPossibleDestinations;
                possibleDestinations.Select(node => node.GetBoardNode()).Where(highlightable => highlightable != null)
                    .ForEach(node => node.PossibleToRoute());
            }
        }

        private void RemovePossibleDestinationHighlight()
        {
            if (possibleDestinations != null)
            {
                possibleDestinations.Select(node => node.GetBoardNode())
                    .Where(highlightable => highlightable != null)
                    .ForEach(node => node.Deselect());
            }
        }

        public void DeletePathFromSemaphore(Semaphore semaphore)
        {
            // Clears any selection before removing the path, so highlights computed for the old
            // allocation do not linger.
            ClearSelection();
            var path = Interlocking.DeallocatePath(semaphore);
            EventManager.TriggerEvent("pathDeleted", path);
        }

        private static bool ModifKeyPressed()
        {
            return Input.GetKey(KeyCode.LeftControl);
        }

        public List<Node> GetPossibleDestinations()
        {
            // Returns a copy, so callers cannot alter the tracked list.
            return new List<Node>(possibleDestinations);
        }
    }
}
