// Stand-in for the Unity engine: the TextMeshPro package (TMPro), written from the game's calls.
// Nothing is drawn. The text's size is estimated from its characters and font size (rich-text tags
// left out), for textBounds and, on a 3D TextMeshPro, for the bounds of its MeshRenderer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101,
        TopRight = 0x104,
    }

    public abstract class TMP_Text : Graphic
    {
        private const float CharWidth = 0.55f, LineHeight = 1.2f; // in units of the font size

        private string m_text = "";

        public string text
        {
            get => m_text;
            set
            {
                m_text = value ?? "";
                UpdateMesh();
            }
        }

        public float fontSize { get; set; } = 36f;

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public void SetText(string sourceText) => text = sourceText;

        /// <summary>"{0}" in the text becomes the number; "{0:2}" the number with 2 decimals.</summary>
        public void SetText(string sourceText, float arg0)
            => text = Regex.Replace(sourceText ?? "", @"\{0(?::(\d+))?\}", m => m.Groups[1].Success
                ? arg0.ToString("F" + m.Groups[1].Value, CultureInfo.InvariantCulture)
                : arg0.ToString(CultureInfo.InvariantCulture));

        /// <summary>Brings the mesh (and so the renderer's bounds) up to date with the text now.</summary>
        public void ForceMeshUpdate() => UpdateMesh();

        /// <summary>The estimated box of the visible text, around the object's origin, in its local units.</summary>
        public Bounds textBounds
        {
            get
            {
                var lines = Regex.Replace(m_text, "<[^>]*>", "").Split('\n');
                int longest = lines.Max(l => l.TrimEnd('\r').Length);
                if (longest == 0) return new Bounds(Vector3.zero, Vector3.zero);
                float em = fontSize * UnitsPerPoint;
                return new Bounds(Vector3.zero, new Vector3(longest * em * CharWidth, lines.Length * em * LineHeight, 0f));
            }
        }

        private protected abstract float UnitsPerPoint { get; }

        private protected virtual void UpdateMesh()
        {
        }
    }

    /// <summary>Text on a canvas: font size in pixels.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
        private protected override float UnitsPerPoint => 1f;
    }

    /// <summary>Text in the world: ten points to a unit; its MeshFilter holds a quad of the text's box.</summary>
    [RequireComponent(typeof(MeshRenderer), typeof(MeshFilter))]
    public class TextMeshPro : TMP_Text
    {
        [NonSerialized] private Mesh textMesh;

        private protected override float UnitsPerPoint => 0.1f;

        private protected override void UpdateMesh()
        {
            var filter = gameObject != null ? GetComponent<MeshFilter>() : null;
            if (filter == null) return;
            if (textMesh == null || filter.mesh != textMesh) filter.mesh = textMesh = new Mesh { name = "TextMeshPro" };
            var b = textBounds;
            Vector3 min = b.min, max = b.max;
            textMesh.Clear();
            textMesh.vertices = new[]
            {
                new Vector3(min.x, min.y, 0f), new Vector3(min.x, max.y, 0f), new Vector3(max.x, max.y, 0f), new Vector3(max.x, min.y, 0f),
            };
            textMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        }
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public OptionData()
            {
            }

            public OptionData(string text) => this.text = text;

            public string text { get; set; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        private List<OptionData> m_Options = new List<OptionData>();
        private int m_Value;

        public List<OptionData> options { get => m_Options; set => m_Options = value; }

        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        /// <summary>
        /// A different value, with options present, is clamped to an option's index and fires
        /// onValueChanged (even when clamping gives back the current value).
        /// </summary>
        public int value
        {
            get => m_Value;
            set
            {
                if (value == m_Value || m_Options.Count == 0) return;
                m_Value = Math.Min(Math.Max(value, 0), m_Options.Count - 1);
                onValueChanged.Invoke(m_Value);
            }
        }
    }
}
