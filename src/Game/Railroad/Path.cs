/*
 * A route from a signal to the connection before the next signal or sink, together with the nodes
 * a set route has already released. Interlocking checks it with CanUseForRouting or
 * CanUseForBuilding, and nodes are added to Deallocated as they are freed.
 */
using System.Collections.Generic;
using System.Linq;

namespace Game.Railroad
{
    public class Path
    {
        public readonly Semaphore Origin;
        public readonly Connection Destination;
        public readonly Semaphore NextSemaphore;
        public readonly List<Node> Route;
        /// <summary>
        /// Nodes freed since the route was set; filled by DeallocateNode and replaced when the
        /// route is reserved again.
        /// </summary>
        public List<Node> Deallocated;

        public Path(Semaphore origin, Connection destination, List<Node> route, Semaphore nextSemaphore)
        {
            Origin = origin;
            Destination = destination;
            Route = route;
            NextSemaphore = nextSemaphore;
            Deallocated = new List<Node>();
        }

        public Path(Semaphore origin, Connection destination, List<Node> route, List<Node> deallocated,
            Semaphore nextSemaphore) : this(origin, destination, route, nextSemaphore)
        {
            Deallocated = deallocated;
        }

        /// <summary>
        /// Only Track lengths count; points and other connections add nothing.
        /// </summary>
        public float Length => Route.OfType<Track>().Sum(track => track.Length);

        public bool CanUseForRouting(bool shunting)
        {
            // Every node except the last must accept entry from the node before it; the origin is
            // asked with no previous node.
            for (int i = 0; i < Route.Count - 1; i++)
            {
                Node previous = i == 0 ? null : Route[i - 1];
                if (!Route[i].CanEnter(previous))
                {
                    return false;
                }
            }

            // A main route also needs its final connection to be free to enter.
            if (!shunting)
            {
                return Route.Last().CanEnter(Route[Route.Count - 2]);
            }
            
            if (!(Destination is Track))
            {
                return false;
            }

            Track destination = Destination as Track;
            Node.State state = destination.AllocationState;
            // A shunting route must lead onto a track that already holds a train, in state
            // Occupied or Shunting, and every train there must be at a standstill; an empty set of
            // trains passes that last check.
            if (state == Node.State.Free || state == Node.State.Allocated)
            {
                return false;
            }

            return destination.Trains.All(train => train.CurrentSpeed == 0 && train.TargetSpeed == 0);
        }

        public bool CanUseForBuilding()
        {
            // A route can be built while at least one of its nodes is still inactive.
            return Route.Count(node => !node.Active) > 0;
        }

        /// <summary>
        /// Equality uses only origin and destination, so two routes between the same ends count as
        /// equal.
        /// </summary>
        private bool Equals(Path other)
        {
            return Equals(Origin, other.Origin) && Equals(Destination, other.Destination);
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.GetType() == GetType() && Equals((Path) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((Origin != null ? Origin.GetHashCode() : 0) * 397) ^
                       (Destination != null ? Destination.GetHashCode() : 0);
            }
        }

        /// <summary>
        /// Nodes outside the route are ignored; a node freed twice is recorded twice.
        /// </summary>
        public void DeallocateNode(Node node)
        {
            if (Route.Contains(node))
            {
                Deallocated.Add(node);
            }
        }
    }
}
