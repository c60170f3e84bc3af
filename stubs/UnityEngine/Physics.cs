// Stand-in for the Unity engine: Camera (orthographic projection from its transform), Ray,
// Physics.Raycast against the world bounds of the active colliders, trigger contacts, colliders and LayerMask.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private const float NearClipPlane = 0.3f;

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main => (Camera)EngineLoop.gameObjects
            .Where(go => !go.destroyed && go.tag == "MainCamera" && go.activeInHierarchy)
            .SelectMany(go => go.components).FirstOrDefault(c => c is Camera cam && !cam.destroyed && cam.enabled);

        /// <summary>Only the orthographic projection is modelled.</summary>
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>From a screen point in pixels (0,0 bottom left) along the camera's forward axis.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            // Always projects orthographically, whatever orthographic holds, while Unity casts a
            // perspective ray from the camera when orthographic is false.
            float x = (pos.x / Screen.width * 2f - 1f) * orthographicSize * aspect;
            float y = (pos.y / Screen.height * 2f - 1f) * orthographicSize;
            var rot = transform.rotation;
            return new Ray(transform.position + rot * new Vector3(x, y, NearClipPlane), rot * new Vector3(0, 0, 1));
        }
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }

        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        /// <summary>The nearest enabled collider on an active object in the layer mask whose world bounds the ray enters.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            float best = float.PositiveInfinity;
            foreach (var go in EngineLoop.gameObjects)
            {
                if (go.destroyed || !go.activeInHierarchy || ((1 << go.layer) & layerMask) == 0) continue;
                foreach (var c in go.components)
                {
                    if (!(c is Collider col) || col.destroyed || !col.enabled) continue;
                    // Only the world axis-aligned box is tested, so a rotated BoxCollider or a
                    // MeshCollider is hit anywhere inside its bounds, unlike Unity, which tests
                    // the collider's real shape.
                    if (Enter(col.bounds, ray, out var d) && d <= maxDistance && d < best)
                    {
                        best = d;
                        hitInfo = new RaycastHit { collider = col, point = ray.GetPoint(d), distance = d };
                    }
                }
            }
            return !float.IsPositiveInfinity(best);
        }

        private static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        /// <summary>
        /// The physics step of a frame: when the world bounds of two trigger colliders start to
        /// overlap, both objects get OnTriggerEnter(the other collider). Only the game's trains
        /// handle trigger contacts, so contacts with plain colliders are not looked for.
        /// </summary>
        internal static void Step()
        {
            // Any two enabled triggers can meet here without a Rigidbody, although Unity sends
            // trigger messages only when one of the pair has a Rigidbody.
            var triggers = EngineLoop.gameObjects.Where(go => !go.destroyed && go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<Collider>()).Where(c => !c.destroyed && c.enabled && c.isTrigger).ToList();
            var bounds = triggers.Select(c => c.bounds).ToList();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < triggers.Count; i++)
                for (int j = i + 1; j < triggers.Count; j++)
                    if (Overlap(bounds[i], bounds[j]))
                        now.Add((triggers[i], triggers[j]));
            foreach (var (a, b) in now.Where(pair => !touching.Contains(pair)).ToList())
            {
                TriggerEnter(a, b);
                TriggerEnter(b, a);
            }
            // Pairs that stop overlapping are just dropped, so this stub sends no OnTriggerStay or
            // OnTriggerExit, which Unity does send.
            touching = now;
        }

        private static bool Overlap(Bounds a, Bounds b) =>
            a.min.x <= b.max.x && b.min.x <= a.max.x && a.min.y <= b.max.y && b.min.y <= a.max.y &&
            a.min.z <= b.max.z && b.min.z <= a.max.z;

        private static void TriggerEnter(Collider self, Collider other)
        {
            foreach (var b in self.gameObject.components.OfType<MonoBehaviour>().ToList())
            {
                var m = b.GetType().GetMethod("OnTriggerEnter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(Collider) }, null);
                if (m == null || self.destroyed || other.destroyed) continue;
                try
                {
                    m.Invoke(b, new object[] { other });
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
            }
        }

        // Slab test; a ray that starts inside the box does not hit it (as in the engine).
        private static bool Enter(Bounds b, Ray ray, out float distance)
        {
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            Vector3 min = b.min, max = b.max, o = ray.origin, dir = ray.direction;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? dir.x : i == 1 ? dir.y : dir.z;
                float lo = i == 0 ? min.x : i == 1 ? min.y : min.z, hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
                if (di == 0)
                {
                    if (oi < lo || oi > hi) { distance = 0; return false; }
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
            }
            distance = tMin;
            return tMin <= tMax && tMin > 0;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>World axis-aligned bounds.</summary>
        public abstract Bounds bounds { get; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => transform.WorldBounds(center, size);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Held only: bounds and hit tests ignore it, while in Unity it makes the collider use the
        /// mesh's convex hull.
        /// </summary>
        public bool convex { get; set; }

        public override Bounds bounds
        {
            get
            {
                var local = sharedMesh == null ? new Bounds(Vector3.zero, Vector3.zero) : sharedMesh.bounds;
                return transform.WorldBounds(local.center, local.size);
            }
        }
    }

    public class Collider2D : Behaviour
    {
    }

    public struct LayerMask
    {
        // The engine's built-in layers and the names the game uses, with fixed numbers.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "ActiveBoardElement", "BuildGrid",
        };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        /// <summary>-1 for an unknown name.</summary>
        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
            => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }
}
