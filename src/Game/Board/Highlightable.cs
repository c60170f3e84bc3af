/*
 * Contract for a board item that reacts to pointer enter and exit events and can be shown in
 * build, route and selection highlight states, named, refreshed, cleared and located by position
 * and bounds.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Game.Board
{
    public interface Highlightable : IPointerEnterHandler, IPointerExitHandler
    {
        void Hide();
        void PossibleToBuy();
        void PossibleToRoute();
        void HighlightForRoute();
        void HighlightForBuild();
        void Deselect();
        void Select();
        void Refresh();
        bool IsHighlighted();
        Vector3 GetPosition();
        void Clear();
        void SetName(string nodeName);
        Bounds GetBounds();
    }
}
