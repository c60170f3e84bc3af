/*
 * Shows one automation entry as a list row. Every frame it copies the name and state of the
 * entry's object into the row's text. It highlights the object while the pointer is over the row,
 * and on Remove it hands the entry back to the enclosing AutomationPanelItem.
 */
using Game.Automation;
using Game.Railroad;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Game.Hud.Menu
{
    public class AutomationNodeItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public TextMeshProUGUI NodeName;
        public TextMeshProUGUI NodeState;

        public IAutomationEntry<IAutomatable> AutomationEntry { get; set; }

        private void Update()
        {
            // A row with no entry, or whose entry has no object, keeps its last text.
            if (AutomationEntry?.GetObj() == null)
                return;
            
            SetNodeName(AutomationEntry.GetObj().GetAutomationName());
            SetState(AutomationEntry.GetState());
        }

        public void SetNodeName(string nodeName)
        {
            NodeName.text = nodeName;
        }

        public void SetState(string state)
        {
            NodeState.text = state;
        }

        [UsedImplicitly]
        public void Remove()
        {
            // The highlight set on pointer enter is cleared before the entry is removed from the
            // panel.
            AutomationEntry.GetObj()?.AutomationDeselect();
            GetComponentInParent<AutomationPanelItem>().RemoveEntry(AutomationEntry);
        }

        /// <summary>
        /// This handler and the ones around it expect AutomationEntry to be set; only the entry's
        /// object may be null.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            AutomationEntry.GetObj()?.AutomationHighlight();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            AutomationEntry.GetObj()?.AutomationDeselect();
        }
    }
}
