/*
 * A junction or end node joined to connections; subclasses decide which connections a train may
 * take onward and which one comes next along a path. Its neighbours are its connections, returned
 * as a fresh set, so changes to the result leave Connections alone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Game.Railroad
{
    public abstract class Point : Node
    {
        public HashSet<Connection> Connections = new HashSet<Connection>();

        public abstract Vector2 GridPoint { get; }

        public abstract HashSet<Connection> GetDirections(Connection from);
        public abstract Connection GetNextInPath(Connection from);

        public override HashSet<Node> GetNeighbours()
        {
            return new HashSet<Node>(Connections);
        }

        public virtual void AddConnection(Connection connection)
        {
            Connections.Add(connection);
        }

        public virtual void RemoveConnection(Connection connection)
        {
            Connections.Remove(connection);
        }

        public virtual void ReplaceConnection(Connection oldConnection, Connection newConnection)
        {
            Connections.Remove(oldConnection);
            Connections.Add(newConnection);
        }
    }
}
