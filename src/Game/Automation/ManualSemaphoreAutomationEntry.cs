/*
 * Tracks one manual semaphore in an automation rule. Its allocation state is copied at
 * construction and by UpdateState, shown as a signal colour, and saved and restored through the
 * nested serializable class, which stores the state next to a reference to the semaphore.
 */
using Game.Railroad;

namespace Game.Automation
{
    public class ManualSemaphoreAutomationEntry : NodeAutomationEntry
    {
        public Node.State State;

        public ManualSemaphoreAutomationEntry(Semaphore node) : base(node)
        {
            State = node.AllocationState;
        }
        
        public override string GetState()
        {
            // Only Allocated shows "Green", and every other state, Free included, shows "Red".
            return State switch
            {
                Node.State.Allocated => "Green",
                _ => "Red"
            };
        }

        public override void UpdateState()
        {
            State = ((Semaphore) Obj).AllocationState;
        }

        public override SavedAutomationEntry Save()
        {
            return Obj.Equals(null) ? null : new SavedManualSemaphoreAutomationEntry(this);
        }

        private bool Equals(ManualSemaphoreAutomationEntry other)
        {
            // base.Equals resolves to the name comparison in NodeAutomationEntry, so a same-named
            // semaphore in the same state counts as equal.
            return base.Equals(other) && State == other.State;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((ManualSemaphoreAutomationEntry) obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        [System.Serializable]
        public class SavedManualSemaphoreAutomationEntry : SavedNodeAutomationEntry
        {
            private readonly Node.State state;

            public SavedManualSemaphoreAutomationEntry(ManualSemaphoreAutomationEntry entry) : base(entry)
            {
                state = entry.State;
            }

            public ManualSemaphoreAutomationEntry Load()
            {
                // The reference must resolve to a Semaphore because the constructor reads its
                // AllocationState; the saved state then replaces the value read there.
                return new ManualSemaphoreAutomationEntry(node.GetNode() as Semaphore)
                {
                    State = state
                };
            }
        }
    }
}
