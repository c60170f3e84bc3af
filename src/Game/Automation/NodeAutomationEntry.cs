/*
 * Narrows automation entries to board nodes and makes equality and hashing both follow the node's
 * name, so the two agree. It also gives saved forms a stored reference to the node.
 */
using Game.Railroad;

namespace Game.Automation
{
    public abstract class NodeAutomationEntry : AutomationEntry<Node>
    {
        protected NodeAutomationEntry(Node node) : base(node)
        {
        }

        protected override bool Equals(AutomationEntry<Node> other)
        {
            return Obj.EqualsByName(other.Obj);
        }

        public override int GetHashCode()
        {
            return Obj != null && Obj.Name != null ? Obj.Name.GetHashCode() : 0;
        }

        [System.Serializable]
        public abstract class SavedNodeAutomationEntry : SavedAutomationEntry
        {
            protected readonly SavedNodeReference node;

            protected SavedNodeAutomationEntry(AutomationEntry<Node> entry)
            {
                // Subclass Load methods turn this reference back into a node with GetNode.
                node = new SavedNodeReference(entry.Obj);
            }
        }
    }
}
