// Stand-in for the Unity engine: MonoBehaviour (Invoke, coroutines) and the yield instructions.
// The lifecycle messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are
// sent by EngineLoop. Written from the game's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, enabledState, started;

        /// <summary>Calls the method named after the given seconds (by Time.time).</summary>
        public void Invoke(string methodName, float time)
            => EngineLoop.invokes.Add(new EngineLoop.PendingInvoke { owner = this, method = methodName, due = Time.time + time });

        public Coroutine StartCoroutine(string methodName)
        {
            var m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) { Debug.LogError($"Coroutine '{methodName}' couldn't be started!"); return null; }
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }

        /// <summary>Runs the routine at once up to its first yield; like the engine, refuses on an inactive object.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            EngineLoop.coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in EngineLoop.coroutines.Where(c => c.owner == (object)this && c.routine == routine)) co.done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (var co in EngineLoop.coroutines.Where(c => c.owner == (object)this)) co.done = true;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    /// <summary>A running coroutine: a stack of IEnumerators (nested ones run to completion first).</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal object waitFor;   // null (next frame), WaitForSeconds, WaitForEndOfFrame or a Coroutine
        internal int waitFrame;    // the frame in which it yielded
        internal float due;        // for WaitForSeconds

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
            stack.Push(routine);
        }

        internal bool WaitsForEndOfFrame => waitFor is WaitForEndOfFrame;

        /// <summary>In the coroutine phase: is it due (yielded in an earlier frame, time and awaited coroutine done)?</summary>
        internal bool Due => !done && !WaitsForEndOfFrame && waitFrame < Time.frameCount
                             && (!(waitFor is WaitForSeconds) || Time.time >= due)
                             && (!(waitFor is Coroutine other) || other.done);

        internal void Step()
        {
            try
            {
                while (!done && stack.Count > 0)
                {
                    var top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    var current = top.Current;
                    if (current is IEnumerator nested) { stack.Push(nested); continue; }
                    waitFor = current;
                    waitFrame = EngineLoop.inFrame ? Time.frameCount : Time.frameCount - 1;
                    if (current is WaitForSeconds w) due = Time.time + w.seconds;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            done = true;
        }
    }
}
