/*
 * Lets an automation rule carry an entry that is not a board object: it offers only a fixed text
 * as its automation name, highlighting and deselecting do nothing, and it never reports itself
 * destroyed.
 */
using System;
using Game.Railroad;
using Game.Train;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Game.Automation
{
    [Serializable]
    public class AutomationAction : IAutomatable
    {

        protected readonly string text;
    
        public AutomationAction(string text)
        {
            this.text = text;
        }

        public string GetAutomationName()
        {
            return text;
        }

        public void AutomationHighlight()
        {
            
        }

        public void AutomationDeselect()
        {
            
        }

        public bool IsDestroyed()
        {
            return false;
        }
    }
}
