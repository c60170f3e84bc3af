/*
 * Tracks one switch in an automation rule through its array of connections. UpdateState reads the
 * connections from the live switch. Equality needs the same switch name and the same connections
 * by name in the same order. The nested serializable class saves the connections as node
 * references and resolves them again on Load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;

namespace Game.Automation
{
    public class SwitchAutomationEntry : NodeAutomationEntry
    {
        public Connection[] Connected;

        public SwitchAutomationEntry(Switch node) : base(node)
        {
            UpdateState();
        }

        public override string GetState()
        {
            return "";
        }

        /// <summary>
        /// Sealed so that the call from the constructor can never reach an override in a subclass
        /// that is not yet constructed.
        /// </summary>
        public sealed override void UpdateState()
        {
            Connected = ((Switch) Obj).Connected;
        }

        public override SavedAutomationEntry Save()
        {
            // Dropped from the save if the switch or any of its connections is null or destroyed.
            return Obj.Equals(null) || Connected.Any(connected => connected == null) ? null : new SavedSwitchAutomationEntry(this);
        }

        private bool Equals(SwitchAutomationEntry other)
        {
            // Zip stops at the shorter array, so the length check is what keeps arrays of
            // different sizes from matching.
            return base.Equals(other) && Connected.Length == other.Connected.Length &&
                   Connected.Zip(other.Connected, (c1, c2) => c1.EqualsByName(c2)).All(b => b);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((SwitchAutomationEntry) obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        [System.Serializable]
        public class SavedSwitchAutomationEntry : SavedNodeAutomationEntry
        {
            private readonly List<SavedNodeReference> connected;

            public SavedSwitchAutomationEntry(SwitchAutomationEntry entry) : base(entry)
            {
                connected = entry.Connected.Select(connection => new SavedNodeReference(connection)).ToList();
            }

            public SwitchAutomationEntry Load()
            {
                var connections = connected.Select(reference => reference.GetNode() as Connection).ToArray();
                // The constructor first reads the live switch's connections, and then the
                // initializer replaces them with the saved ones. The node must resolve to a
                // Switch, otherwise the cast gives null and the constructor throws.
                return new SwitchAutomationEntry(node.GetNode() as Switch)
                {
                    Connected = connections
                };
            }
        }
    }
}
