/*
 * Common base type for the serializable saved forms of automation entries.
 */
namespace Game.Automation
{
    [System.Serializable]
    public abstract class SavedAutomationEntry
    {
        protected SavedAutomationEntry()
        {
        }
    }
}
