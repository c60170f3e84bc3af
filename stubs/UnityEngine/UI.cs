// Stand-in for the Unity engine: UnityEngine.UI (Graphic, Image, Selectable, Button, Toggle, Slider,
// LayoutElement) and CanvasGroup/Canvas, written from the game's calls. Nothing is drawn or laid out:
// the components hold what is set on them and fire their events.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>Its interactable flag applies to the Selectables below it (checked by their clicks).</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        private Color m_Color = Color.white;

        public virtual Color color { get => m_Color; set => m_Color = value; }

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white };
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : MonoBehaviour
    {
        private Graphic m_TargetGraphic;

        public bool interactable { get; set; } = true;

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        /// <summary>The graphic the selectable tints; unless set, the Graphic on its own object.</summary>
        public Graphic targetGraphic
        {
            get => m_TargetGraphic != null ? m_TargetGraphic : m_TargetGraphic = GetComponent<Graphic>();
            set => m_TargetGraphic = value;
        }

        public Image image => targetGraphic as Image;

        /// <summary>Interactable, and no CanvasGroup above it (its own object included) forbids interaction.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var group in t.GetComponents<CanvasGroup>())
                    if (!group.interactable) return false;
            return true;
        }

        /// <summary>Active and enabled, and interactable: a click may act.</summary>
        protected bool AcceptsClick(PointerEventData eventData)
            => eventData.button == PointerEventData.InputButton.Left && enabled && gameObject.activeInHierarchy && IsInteractable();
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A left click on an active, enabled, interactable button invokes onClick.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (AcceptsClick(eventData)) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool m_IsOn;

        public ToggleEvent onValueChanged = new ToggleEvent();

        /// <summary>Setting a different value fires onValueChanged with it.</summary>
        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (AcceptsClick(eventData)) isOn = !isOn;
        }
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float m_MinValue;
        private float m_MaxValue = 1f;
        private float m_Value;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); } }

        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); } }

        /// <summary>Kept between minValue and maxValue; a change fires onValueChanged.</summary>
        public float value { get => m_Value; set => Set(value); }

        private void Set(float input)
        {
            float v = Math.Min(Math.Max(input, m_MinValue), m_MaxValue);
            if (v == m_Value) return;
            m_Value = v;
            onValueChanged.Invoke(v);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : MonoBehaviour
    {
        /// <summary>-1: not set.</summary>
        public float preferredWidth { get; set; } = -1f;
    }
}
