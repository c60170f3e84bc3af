// Stand-in for the Unity engine: UnityEngine.Events (UnityEvent and UnityAction), written from the
// game's calls. Listeners are kept in a list field, so Instantiate copies them with the copy.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        private readonly List<Delegate> calls = new List<Delegate>();

        protected void AddCall(Delegate call) => calls.Add(call);

        /// <summary>Removes every registration of an equal delegate (same target and method).</summary>
        protected void RemoveCall(Delegate call) => calls.RemoveAll(c => c.Equals(call));

        /// <summary>The listeners as they are when Invoke starts: changes made by a listener count from the next Invoke.</summary>
        protected Delegate[] Calls() => calls.ToArray();

        public void RemoveAllListeners() => calls.Clear();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);

        public void RemoveListener(UnityAction call) => RemoveCall(call);

        public void Invoke()
        {
            foreach (var call in Calls()) ((UnityAction)call)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);

        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);

        public void Invoke(T0 arg0)
        {
            foreach (var call in Calls()) ((UnityAction<T0>)call)(arg0);
        }
    }
}
