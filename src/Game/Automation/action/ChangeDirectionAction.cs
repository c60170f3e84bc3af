/*
 * Direction-change action whose automation name is the fixed text "Action".
 */
using System;

namespace Game.Automation.action
{
    [System.Serializable]
    public class ChangeDirectionAction : AutomationAction
    {
        public ChangeDirectionAction() : base("Action")
        {
        }
    }
}
