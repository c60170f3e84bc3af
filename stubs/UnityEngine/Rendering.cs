// Stand-in for the Unity engine: renderers, meshes, sprites, Animator and audio, written from the
// game's calls. Nothing is drawn or heard: the components hold what is set on them, meshes hold
// their data and compute their bounds and normals, and a renderer's bounds is its world box.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>The world axis-aligned box of what it draws.</summary>
        public abstract Bounds bounds { get; }
    }

    /// <summary>Draws the mesh of the MeshFilter on its object.</summary>
    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.mesh;
                var local = mesh == null ? new Bounds(Vector3.zero, Vector3.zero) : mesh.bounds;
                return transform.WorldBounds(local.center, local.size);
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
    }

    public class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private int[] m_Triangles = new int[0];
        private Color[] m_Colors = new Color[0];
        private Vector3[] m_Normals = new Vector3[0];

        /// <summary>The box around the vertices, recalculated when vertices or triangles are set.</summary>
        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone();
                RecalculateBounds();
            }
        }

        /// <summary>Indices into vertices, three to a triangle.</summary>
        public int[] triangles
        {
            get => (int[])m_Triangles.Clone();
            set
            {
                var t = value ?? new int[0];
                if (t.Length % 3 != 0 || Array.Exists(t, i => i < 0 || i >= m_Vertices.Length))
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
                m_Triangles = (int[])t.Clone();
                RecalculateBounds();
            }
        }

        public Color[] colors
        {
            get => (Color[])m_Colors.Clone();
            set => m_Colors = (Color[])(value ?? new Color[0]).Clone();
        }

        public Vector3[] normals => (Vector3[])m_Normals.Clone();

        public void Clear()
        {
            m_Vertices = new Vector3[0];
            m_Triangles = new int[0];
            m_Colors = new Color[0];
            m_Normals = new Vector3[0];
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Each vertex's normal: the normalized sum of its triangles' face normals.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                var face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += face;
                n[b] += face;
                n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
    }

    public class Sprite : Object
    {
        internal Sprite()
        {
        }
    }

    /// <summary>Draws its sprite in a box of the given size (in local units) around its object.</summary>
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public Vector2 size { get; set; } = new Vector2(1f, 1f);

        public override Bounds bounds => transform.WorldBounds(Vector3.zero, size);
    }

    public class Animator : Behaviour
    {
        /// <summary>The clips of the states, as the engine's animator controller holds them.</summary>
        private List<Clip> clips = new List<Clip>();
        [NonSerialized] private string state;
        [NonSerialized] private float end = float.PositiveInfinity;

        /// <summary>
        /// Remembers the state played (nothing moves). When the state's clip has an end event, that
        /// method is sent to the components of this object once the clip's length has passed.
        /// </summary>
        public void Play(string stateName)
        {
            state = stateName;
            var clip = clips.Find(c => c.state == stateName);
            end = clip?.endEvent == null ? float.PositiveInfinity : Time.time + clip.length;
            if (clip?.endEvent != null)
                EngineLoop.invokes.Add(new EngineLoop.PendingInvoke { owner = this, method = nameof(ClipEnded), due = end });
        }

        /// <summary>Stand-in only: gives a state its clip, that many seconds long, with an optional event at its end.</summary>
        public void AddClip(string stateName, float length, string endEvent = null)
            => clips.Add(new Clip { state = stateName, length = length, endEvent = endEvent });

        // Fires for the latest play only, while the Animator runs (the engine steps no inactive Animator).
        private void ClipEnded()
        {
            if (Time.time < end || !enabled || !gameObject.activeInHierarchy) return;
            end = float.PositiveInfinity;
            var endEvent = clips.Find(c => c.state == state).endEvent;
            foreach (var behaviour in gameObject.GetComponents<MonoBehaviour>()) EngineLoop.Message(behaviour, endEvent);
        }

        private class Clip
        {
            public string state;
            public float length;
            public string endEvent;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo(state);
    }

    public struct AnimatorStateInfo
    {
        private readonly string name;

        internal AnimatorStateInfo(string name) => this.name = name;

        public bool IsName(string name) => name != null && name == this.name;
    }

    public class AudioClip : Object
    {
        private AudioClip()
        {
        }

        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    /// <summary>Plays its clip in game time (Time.time), to the clip's end unless it loops.</summary>
    public class AudioSource : Behaviour
    {
        private float m_Volume = 1f;
        [NonSerialized] private bool playing;
        [NonSerialized] private float startedAt, offset;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }

        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }

        private float Elapsed => offset + (playing ? Time.time - startedAt : 0f);

        public bool isPlaying => playing && clip != null && (loop || Elapsed < clip.length);

        /// <summary>The playing position in seconds.</summary>
        public float time
        {
            get
            {
                if (clip == null || clip.length <= 0f) return 0f;
                if (playing && !isPlaying) return 0f;
                return loop ? Elapsed % clip.length : Math.Min(Elapsed, clip.length);
            }
            set
            {
                offset = value;
                startedAt = Time.time;
            }
        }

        /// <summary>Starts from the position set, else from the start (again, when playing); a clip is needed.</summary>
        public void Play()
        {
            if (clip == null) return;
            if (playing) offset = 0f;
            playing = true;
            startedAt = Time.time;
        }

        public void Stop()
        {
            playing = false;
            offset = 0f;
        }
    }
}
