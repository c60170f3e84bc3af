/*
 * Covariant entry contract, so a Node entry fits a list of IAutomatable entries.
 */
using Game.Railroad;

namespace Game.Automation
{
    public interface IAutomationEntry<out T> where T : IAutomatable
    {
        T GetObj();
        string GetState();
        void UpdateState();
        SavedAutomationEntry Save();
    }
}
