/*
 * Defines the shared base for automation entries, which wrap one automatable object and compare
 * and hash by that object. It also holds a loader that rebuilds a live entry from its saved form
 * by matching the saved class.
 */
using Game.Railroad;

namespace Game.Automation
{
    public abstract class AutomationEntry<T> : IAutomationEntry<T> where T : IAutomatable
    {
        public readonly T Obj;

        protected AutomationEntry(T node)
        {
            Obj = node;
        }

        public T GetObj()
        {
            return Obj;
        }

        public abstract string GetState();

        public abstract void UpdateState();

        public abstract SavedAutomationEntry Save();

        protected virtual bool Equals(AutomationEntry<T> other)
        {
            return Obj.Equals(other.Obj);
        }

        public override int GetHashCode()
        {
            return Obj != null ? Obj.GetHashCode() : 0;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact runtime type is checked, so entries of different subclasses are never
            // equal even when they wrap the same object.
            if (obj.GetType() != GetType()) return false;
            return Equals((AutomationEntry<T>) obj);
        }
    }

    public static class AutomationEntryLoader
    {
        public static IAutomationEntry<IAutomatable> Load(SavedAutomationEntry entry)
        {
            // A saved class missing from this switch throws NotImplementedException. A null entry
            // also reaches the discard arm, where entry.GetType() throws NullReferenceException.
            return entry switch
            {
                ManualSemaphoreAutomationEntry.SavedManualSemaphoreAutomationEntry manual => manual.Load(),
                AutoSemaphoreAutomationEntry.SavedAutoSemaphoreAutomationEntry auto => auto.Load(),
                SwitchAutomationEntry.SavedSwitchAutomationEntry @switch => @switch.Load(),
                TrainChangeDirectionEntry.SavedTrainChangedDirectionEntry changed => changed.Load(),
                _ => throw new System.NotImplementedException($"Load of {entry.GetType()} not implemented in AutomationEntryLoader.")
            };
        }
    }
}
