// Stand-in for the Unity engine: UnityEngine.EventSystems, written from the game's calls.
// No UI layout is computed, so which UI objects lie under the pointer is set by whoever drives the
// input (EventSystem.uiObjectsUnderPointer); below them, a PhysicsRaycaster finds the collider under
// the pointer. Each frame the EventSystem sends pointer enter/exit, down and click to the handlers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2,
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        /// <summary>Screen position in pixels.</summary>
        public Vector2 position { get; set; }

        public InputButton button { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public float distance { get; set; }
    }

    public class EventSystem : MonoBehaviour
    {
        /// <summary>The EventSystem enabled last.</summary>
        public static EventSystem current { get; set; }

        /// <summary>Stand-in only: the UI objects under the pointer, front first (nothing is laid out to find them).</summary>
        [NonSerialized] public readonly List<GameObject> uiObjectsUnderPointer = new List<GameObject>();

        [NonSerialized] private GameObject hovered;
        [NonSerialized] private readonly GameObject[] pressed = new GameObject[3];

        private void OnEnable() => current = this;

        private void OnDisable()
        {
            if (current == this) current = null;
        }

        /// <summary>Is the mouse over an object that receives pointer events (UI, or a collider the PhysicsRaycaster sees)?</summary>
        public bool IsPointerOverGameObject() => PointerTarget(Input.mousePosition) != null;

        /// <summary>The UI objects under the pointer, then the nearest collider of each PhysicsRaycaster.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var go in uiObjectsUnderPointer)
                if (go != null && go.activeInHierarchy) raycastResults.Add(new RaycastResult { gameObject = go });
            PhysicsRaycaster.active.RemoveAll(r => r == null);
            foreach (var raycaster in PhysicsRaycaster.active.ToArray()) raycaster.Raycast(eventData, raycastResults);
        }

        private GameObject PointerTarget(Vector2 position)
        {
            var results = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = position }, results);
            return results.Count > 0 ? results[0].gameObject : null;
        }

        // The mouse, once a frame: enter/exit when the object under it changes, down on a press,
        // click on a release over the object that took the press.
        private void Update()
        {
            var data = new PointerEventData(this) { position = Input.mousePosition };
            var target = PointerTarget(data.position);
            if (hovered != target)
            {
                var common = CommonAncestor(hovered, target);
                for (var t = hovered != null ? hovered.transform : null; t != null && t != common; t = t.parent)
                    Send<IPointerExitHandler>(t.gameObject, h => h.OnPointerExit(data));
                hovered = target;
                for (var t = target != null ? target.transform : null; t != null && t != common; t = t.parent)
                    Send<IPointerEnterHandler>(t.gameObject, h => h.OnPointerEnter(data));
            }
            for (int button = 0; button < pressed.Length; button++)
            {
                data.button = (PointerEventData.InputButton)button;
                if (Input.GetMouseButtonDown(button))
                {
                    var down = HandlerFor<IPointerDownHandler>(target);
                    if (down != null) Send<IPointerDownHandler>(down, h => h.OnPointerDown(data));
                    pressed[button] = HandlerFor<IPointerClickHandler>(target);
                }
                if (Input.GetMouseButtonUp(button))
                {
                    var click = HandlerFor<IPointerClickHandler>(target);
                    if (click != null && click == pressed[button]) Send<IPointerClickHandler>(click, h => h.OnPointerClick(data));
                    pressed[button] = null;
                }
            }
        }

        private static Transform CommonAncestor(GameObject a, GameObject b)
        {
            if (a == null || b == null) return null;
            for (var t = a.transform; t != null; t = t.parent)
                for (var u = b.transform; u != null; u = u.parent)
                    if (t == u) return t;
            return null;
        }

        private static bool Receives(object handler) => !(handler is Behaviour b) || (b.enabled && b.gameObject.activeInHierarchy);

        /// <summary>The object itself or the nearest parent with an enabled handler of the kind.</summary>
        private static GameObject HandlerFor<T>(GameObject go)
        {
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
                if (t.GetComponents<T>().Any(h => Receives(h))) return t.gameObject;
            return null;
        }

        private static void Send<T>(GameObject go, Action<T> call)
        {
            foreach (var handler in go.GetComponents<T>())
                if (Receives(handler)) call(handler);
        }
    }

    /// <summary>Finds the collider under the pointer from the camera on its object.</summary>
    [RequireComponent(typeof(Camera))]
    public class PhysicsRaycaster : MonoBehaviour
    {
        internal static readonly List<PhysicsRaycaster> active = new List<PhysicsRaycaster>();

        /// <summary>The layers whose colliders receive pointer events.</summary>
        public LayerMask eventMask { get; set; } = -1;

        private void OnEnable() => active.Add(this);

        private void OnDisable() => active.Remove(this);

        internal void Raycast(PointerEventData eventData, List<RaycastResult> results)
        {
            var camera = GetComponent<Camera>();
            if (camera == null || !camera.enabled) return;
            if (Physics.Raycast(camera.ScreenPointToRay(eventData.position), out var hit, Mathf.Infinity, eventMask))
                results.Add(new RaycastResult { gameObject = hit.collider.gameObject, distance = hit.distance });
        }
    }
}
