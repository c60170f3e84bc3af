/*
 * Tracks one automatic semaphore inside a train automation rule. The constructor and UpdateState
 * copy the semaphore's allocation state, and GetState turns that state plus an optional Connection
 * into display text. Save and Load round-trip both values through a nested serializable class that
 * holds references to the node and the connection. Two entries are equal when the semaphore name,
 * the state and the connection name all match, while the hash uses only the semaphore name.
 */
using System;
using Game.Railroad;

namespace Game.Automation
{
    public class AutoSemaphoreAutomationEntry : NodeAutomationEntry
    {
        public Node.State SemaphoreState;
        /// <summary>
        /// The constructor leaves this null, so it is set only from outside or by Load, and while
        /// it is null GetState shows an empty string for any state other than Free.
        /// </summary>
        public Connection Connection;

        public AutoSemaphoreAutomationEntry(Semaphore node) : base(node)
        {
            SemaphoreState = node.AllocationState;
        }

        public override string GetState()
        {
            // Free reads "Red". Any other state names the connection by the part of FriendlyName
            // before its first colon, so "X:2" gives "To X". FriendlyName must contain a colon,
            // because IndexOf returns -1 otherwise and the range then throws.
            return SemaphoreState switch
            {
                Node.State.Free => "Red",
                _ => Connection == null ? "" : "To " +
                                               Connection.FriendlyName[..Connection.FriendlyName.IndexOf(":", StringComparison.Ordinal)]
            };
        }

        public override void UpdateState()
        {
            SemaphoreState = ((Semaphore) Obj).AllocationState;
        }

        public override SavedAutomationEntry Save()
        {
            // Returns null when Obj.Equals(null) is true, and SavedTrainAutomation drops null
            // saves.
            return !Obj.Equals(null) ? new SavedAutoSemaphoreAutomationEntry(this) : null;
        }

        private bool Equals(AutoSemaphoreAutomationEntry other)
        {
            // Connections compare by name; two entries without a connection are equal.
            return base.Equals(other) && SemaphoreState == other.SemaphoreState && Equals(Connection?.Name, other.Connection?.Name);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((AutoSemaphoreAutomationEntry) obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        [System.Serializable]
        public class SavedAutoSemaphoreAutomationEntry : SavedNodeAutomationEntry
        {
            private readonly Node.State state;
            private readonly SavedNodeReference connection;

            public SavedAutoSemaphoreAutomationEntry(AutoSemaphoreAutomationEntry entry) : base(entry)
            {
                state = entry.SemaphoreState;
                connection = new SavedNodeReference(entry.Connection);
            }

            public AutoSemaphoreAutomationEntry Load()
            {
                return new AutoSemaphoreAutomationEntry(node.GetNode() as Semaphore)
                {
                    SemaphoreState = state, Connection = connection.GetNode() as Connection
                };
            }
        }
    }
}
