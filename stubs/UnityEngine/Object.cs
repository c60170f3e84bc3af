// Stand-in for the Unity engine: the base Object (identity, destroyed-equals-null, Instantiate,
// Destroy, FindObjectOfType) and ScriptableObject. Written from the game's calls; no renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        [NonSerialized] private readonly int instanceId = ++nextId;
        [NonSerialized] private string objectName;
        [NonSerialized] internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        public int GetInstanceID() => instanceId;

        public override string ToString() => $"{name} ({GetType().FullName})";

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public override bool Equals(object other) => other is null ? destroyed : ReferenceEquals(this, other);

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        // ---- Destroy ----

        /// <summary>Carried out at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            EngineLoop.pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            EngineLoop.DestroyNow(obj);
        }

        // ---- Find ----

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));

        /// <summary>The first component of the type on an active GameObject.</summary>
        public static Object FindObjectOfType(Type type)
        {
            foreach (var go in EngineLoop.gameObjects)
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (var c in go.components)
                    if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        // ---- Instantiate: a deep copy of the original's hierarchy ----

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)Clone(original, parent, instantiateInWorldSpace);

        private static Object Clone(Object original, Transform parent, bool worldSpace)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var rootGo = original as GameObject ?? (original as Component)?.gameObject;
            // Only a GameObject or a Component can be copied here, and anything else throws
            // NotSupportedException; Unity's Instantiate also clones other objects, such as a
            // ScriptableObject.
            if (rootGo == null) throw new NotSupportedException("Instantiate of " + original.GetType().Name);

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = CloneObject(rootGo, map);
            copy.name = rootGo.name + "(Clone)";
            foreach (var pair in map)
            {
                if (!(pair.Key is Component from)) continue;
                (from as ISerializationCallbackReceiver)?.OnBeforeSerialize();
                CopySerializedFields(from, pair.Value, map);
                (pair.Value as ISerializationCallbackReceiver)?.OnAfterDeserialize();
            }

            var src = rootGo.transform;
            var t = copy.transform;
            Vector3 pos = src.position; Quaternion rot = src.rotation; Vector3 scale = src.lossyScale;
            t.Attach(parent);
            if (worldSpace)
            {
                t.position = pos;
                t.rotation = rot;
                t.SetWorldScale(scale);
            }
            EngineLoop.SyncTree(copy);
            return map[original];
        }

        // Creates the copy's GameObjects and components (constructors run), children too.
        private static GameObject CloneObject(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.transform.GetType(), src.name);
            go.activeSelfField = src.activeSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.isStatic = src.isStatic;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (var c in src.components.Skip(1))
            {
                if (c.destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(cc);
                map[c] = cc;
            }
            foreach (var child in src.transform.children.ToArray())
                CloneObject(child.gameObject, map).transform.Attach(go.transform);
            return go;
        }

        // ---- field copying as the engine's serializer does ----

        private static readonly object Skip = new object();
        private static readonly Assembly EngineAssembly = typeof(Object).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        // Game types: public or [SerializeField] fields, not [NonSerialized], not readonly.
        // Stand-in types: every instance field not marked [NonSerialized].
        private static FieldInfo[] SerializedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == EngineAssembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (engine || (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)))) list.Add(f);
                }
            }
            return fieldCache[type] = list.ToArray();
        }

        private static void CopySerializedFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (var f in SerializedFields(from.GetType()))
            {
                var v = CopyValue(f.GetValue(from), map, depth);
                if (v != Skip) f.SetValue(to, v);
            }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                // A null field stays null in the copy; Unity's serializer instead gives a null
                // field of a serializable class, list or array a new, empty value.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                // Delegates are copied here, with calls on a copied Object moved to its clone;
                // Unity's serializer does not copy plain delegate fields.
                case Delegate d: return Delegate.Combine(d.GetInvocationList().Select(x =>
                    x.Target is Object target && map.TryGetValue(target, out var nt) ? Delegate.CreateDelegate(x.GetType(), nt, x.Method) : x).ToArray());
            }
            var type = v.GetType();
            if (type.IsValueType) return v;
            if (depth > 10) return Skip;
            if (v is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    var e = CopyValue(array.GetValue(i), map, depth + 1);
                    if (e == Skip) return Skip;
                    copy.SetValue(e, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v)
                {
                    var e = CopyValue(item, map, depth + 1);
                    if (e == Skip) return Skip;
                    copy.Add(e);
                }
                return copy;
            }
            if (type.Assembly == EngineAssembly || (type.IsDefined(typeof(SerializableAttribute), false) && type.Namespace?.StartsWith("System") != true))
            {
                var copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true)
                    : RuntimeHelpers.GetUninitializedObject(type);
                CopySerializedFields(v, copy, map, depth + 1);
                return copy;
            }
            return Skip; // not serialized by the engine: the copy keeps its constructor's value
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>Creates the object and calls its Awake and OnEnable.</summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            EngineLoop.Message(so, "Awake");
            EngineLoop.Message(so, "OnEnable");
            return so;
        }
    }
}
