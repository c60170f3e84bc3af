// Stand-in for the Unity engine: the frame loop (stand-in only API: EngineLoop.Frame/Run),
// the lifecycle messages, deferred Destroy, Time, Application and SceneManager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Stand-in only: steps whole frames of the engine.</summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<PendingInvoke> invokes = new List<PendingInvoke>();
        internal static bool inFrame, loading;

        internal class PendingInvoke
        {
            public Behaviour owner;
            public string method;
            public float due;
        }

        /// <summary>
        /// One whole frame: pending scene load, Start, Update, coroutines and Invokes, LateUpdate,
        /// end-of-frame coroutines, pending Destroy; then per-frame Input is cleared and Time advances.
        /// </summary>
        public static void Frame()
        {
            inFrame = true;
            try
            {
                SceneManagement.SceneManager.LoadPending();
                foreach (var b in behaviours.ToArray())
                    if (b.enabledState && !b.started) { b.started = true; Message(b, "Start"); }
                Physics.Step();
                foreach (var b in behaviours.ToArray())
                {
                    if (!b.enabledState) continue;
                    if (!b.started) { b.started = true; Message(b, "Start"); }
                    if (b.enabledState) Message(b, "Update");
                }
                foreach (var co in coroutines.ToArray())
                    if (co.Due) co.Step();
                foreach (var inv in invokes.ToArray())
                {
                    if (Time.time < inv.due) continue;
                    invokes.Remove(inv);
                    if (!inv.owner.destroyed) Message(inv.owner, inv.method);
                }
                foreach (var b in behaviours.ToArray())
                    if (b.enabledState && b.started) Message(b, "LateUpdate");
                foreach (var co in coroutines.ToArray())
                    if (!co.done && co.WaitsForEndOfFrame) co.Step();
                coroutines.RemoveAll(c => c.done);
                while (pendingDestroy.Count > 0)
                {
                    var batch = pendingDestroy.ToArray();
                    pendingDestroy.Clear();
                    foreach (var o in batch) DestroyNow(o);
                }
                Input.EndFrame();
            }
            finally
            {
                inFrame = false;
                Time.Advance();
            }
        }

        /// <summary>Frames until Application.Quit() or Time.time >= seconds.</summary>
        public static void Run(float seconds)
        {
            Application.quitRequested = false;
            while (!Application.quitRequested && Time.time < seconds) Frame();
        }

        // ---- lifecycle ----

        private static readonly Dictionary<(Type, string), Action<object>> messageCache = new Dictionary<(Type, string), Action<object>>();

        /// <summary>Calls the parameterless instance method of that name (any access, most derived first), if any.</summary>
        internal static void Message(object target, string method)
        {
            var key = (target.GetType(), method);
            if (!messageCache.TryGetValue(key, out var call))
            {
                MethodInfo m = null;
                for (var t = key.Item1; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    var p = Expression.Parameter(typeof(object));
                    call = Expression.Lambda<Action<object>>(Expression.Call(Expression.Convert(p, m.DeclaringType), m), p).Compile();
                }
                messageCache[key] = call;
            }
            if (call == null) return;
            try
            {
                call(target);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>Brings a behaviour in line with its object's state: Awake once active, OnEnable/OnDisable on change.</summary>
        internal static void Sync(MonoBehaviour b)
        {
            if (loading || b.destroyed) return;
            if (!b.gameObject.activeInHierarchy)
            {
                StopCoroutines(b);
                if (b.enabledState) { b.enabledState = false; Message(b, "OnDisable"); }
                return;
            }
            if (!b.awoken)
            {
                b.awoken = true;
                Message(b, "Awake");
                if (b.destroyed) return;
            }
            bool want = b.enabled && b.gameObject.activeInHierarchy;
            if (want == b.enabledState) return;
            b.enabledState = want;
            Message(b, want ? "OnEnable" : "OnDisable");
        }

        internal static void SyncTree(GameObject go)
        {
            if (loading) return;
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour b) Sync(b);
            foreach (var child in go.transform.children.ToArray()) SyncTree(child.gameObject);
        }

        private static void StopCoroutines(MonoBehaviour b)
        {
            foreach (var co in coroutines)
                if (co.owner == (object)b) co.done = true;
        }

        // ---- destroy ----

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead: " + t.name);
                    return;
                case GameObject go:
                    Teardown(go);
                    go.transform.Detach();
                    break;
                case Component c:
                    TeardownComponent(c);
                    c.gameObject.components.Remove(c);
                    break;
                case ScriptableObject so:
                    obj.destroyed = true;
                    Message(so, "OnDisable");
                    Message(so, "OnDestroy");
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
            gameObjects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }

        private static void Teardown(GameObject go)
        {
            foreach (var c in go.components.ToArray()) TeardownComponent(c);
            foreach (var child in go.transform.children.ToArray()) Teardown(child.gameObject);
            go.destroyed = true;
        }

        private static void TeardownComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour b)
            {
                StopCoroutines(b);
                invokes.RemoveAll(i => i.owner == (object)b);
                if (b.enabledState) { b.enabledState = false; Message(b, "OnDisable"); }
                if (b.awoken) Message(b, "OnDestroy");
            }
            c.destroyed = true;
        }

        /// <summary>Scene unload: every scene object goes at once.</summary>
        internal static void DestroyAll()
        {
            foreach (var go in gameObjects.ToArray())
                if (!go.destroyed && go.transform.parent is null) Teardown(go);
            gameObjects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            invokes.Clear();
            pendingDestroy.RemoveAll(o => !(o is ScriptableObject));
        }
    }

    public static class Time
    {
        private const float Step = 0.02f;

        /// <summary>
        /// deltaTime is a fixed 0.02 s every frame in this stub, unlike Unity, where it is the
        /// measured time of the previous frame.
        /// </summary>
        public static float deltaTime => Step;
        public static float time { get; private set; }
        /// <summary>
        /// fixedTime here simply equals time, unlike Unity, where it advances in
        /// Time.fixedDeltaTime steps with each fixed update.
        /// </summary>
        public static float fixedTime => time;
        public static float fixedUnscaledTime => time;
        /// <summary>
        /// realtimeSinceStartup here follows the simulated frame clock and so advances 0.02 s per
        /// frame, unlike Unity, where it measures real elapsed time.
        /// </summary>
        public static float realtimeSinceStartup => time;
        /// <summary>
        /// frameCount is internal here, so game code cannot read it, unlike Unity, where
        /// Time.frameCount is public.
        /// </summary>
        internal static int frameCount { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            time = frameCount * Step;
        }
    }

    public static class Application
    {
        internal static bool quitRequested;
        private static string dataPath = Path.Combine(Path.GetTempPath(), "unity-standin-data");

        /// <summary>Ends EngineLoop.Run.</summary>
        public static void Quit() => quitRequested = true;

        /// <summary>A writable folder; settable (stand-in), e.g. to a temporary folder in tests.</summary>
        public static string persistentDataPath
        {
            get { Directory.CreateDirectory(dataPath); return dataPath; }
            set => dataPath = value;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        private static string pending;

        /// <summary>Stand-in only: the code that builds the scene of that name.</summary>
        public static void RegisterScene(string name, Action build) => scenes[name] = build;

        /// <summary>Carried out at the start of the next frame (the last request wins).</summary>
        public static void LoadScene(string sceneName) => pending = sceneName;

        internal static void LoadPending()
        {
            if (pending == null) return;
            var name = pending;
            pending = null;
            if (!scenes.TryGetValue(name, out var build))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been registered.");
                return;
            }
            EngineLoop.DestroyAll();
            EngineLoop.loading = true;
            try
            {
                build();
            }
            finally
            {
                EngineLoop.loading = false;
            }
            foreach (var go in EngineLoop.gameObjects.ToArray())
                if (go.transform.parent is null) EngineLoop.SyncTree(go);
        }
    }
}
