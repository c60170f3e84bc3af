/*
 * Adds a fixed direction-change action to an automation rule. The entry has no live state to
 * refresh and always shows the same text. It always saves, storing the action object itself in the
 * serializable saved form.
 */
using Game.Automation.action;

namespace Game.Automation
{
    public class TrainChangeDirectionEntry : AutomationEntry<ChangeDirectionAction>
    {
        public TrainChangeDirectionEntry(ChangeDirectionAction action) : base(action)
        {
        }
        
        public override string GetState()
        {
            return "Change direction";
        }

        public override void UpdateState()
        {
        }

        public override SavedAutomationEntry Save()
        {
            return new SavedTrainChangedDirectionEntry(this);
        }

        [System.Serializable]
        public class SavedTrainChangedDirectionEntry : SavedAutomationEntry
        {
            private readonly ChangeDirectionAction action;

            public SavedTrainChangedDirectionEntry(TrainChangeDirectionEntry entry)
            {
                // The action is kept by reference, so it is serialized together with the saved
                // entry.
                action = entry.Obj;
            }

            public TrainChangeDirectionEntry Load()
            {
                return new TrainChangeDirectionEntry(action);
            }
        }
    }
}
