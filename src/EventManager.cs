/*
 * Provides a name-keyed event bus on one scene object. StartListening adds a listener to the
 * UnityEvent stored under a name, creating that event on first use. TriggerEvent invokes every
 * listener on the name with the arguments as one object array, and StopListening removes a
 * listener. Listeners registered as transient are also kept in a set, so ClearTransient can strip
 * them from every event at once. All static methods go through instance, which finds and
 * initializes the scene object on first use.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;


public class EventManager : MonoBehaviour {

    public const string NodeClicked = "nodeClicked";
    public const string NodeRightClicked = "nodeRightClicked";
    public const string TrainWaiting = "trainWaiting";
    public const string TrainSpawned = "trainSpawned";
    public const string TrainStopped = "trainStopped";
    public const string TrainDetailShown = "trainDetailShown";
    public const string ContractDetailShown = "contractDetailShown";
    public const string StationDetailShown = "stationDetailShown";
    public const string TrainDirectionChanged = "trainDirectionChanged";
    public const string TrainDetached = "trainDetached";
    public const string TrainAttached = "trainAttached";
    public const string TrainDisposed = "trainDisposed";
    public const string PathCreated = "pathCreated";
    public const string PathDeleted = "pathDeleted";
    public const string TrainStoppedAtSemaphore = "trainStoppedAtSemaphore";
    /// <summary>
    /// The string value is the dictionary key. Here and for TrainScheduleFinished it differs from
    /// the constant's name, so match events by the constant rather than by the text.
    /// </summary>
    public const string RoutingExited = "routingDisabled";
    public const string TrainScheduleFinished = "trainAtTerminus";
    public const string NothingRightClicked = "nothingRightClicked";

    public const string ShortShunting = "shortShunting";

    public const string LevelStarted = "LevelStarted";
    public const string LevelCompleted = "LevelCompleted";
    public const string LevelFailed = "LevelFailed";

    public const string ResearchComplete = "ResearchComplete";
    public const string ActiveContractRejected = "ActiveContractRejected";

    public const string RunThrough = "RunThrough";
 
    /// <summary>
    /// Listeners receive the trigger's arguments untyped and must cast each element themselves.
    /// </summary>
    [System.Serializable]
    public class MyUnityEvent : UnityEvent<object[]> {}

    // Event dictionary, maps each event name to its event.
    private Dictionary<string, MyUnityEvent> eventDictionary;
    /// <summary>
    /// Holds the listeners that ClearTransient removes. Being a HashSet, it holds each delegate
    /// once however many events it joined.
    /// </summary>
    private HashSet<UnityAction<object []>> transientListeners;

    #region - Singleton -


    private static EventManager eventManager;

	public static EventManager instance
    {
        get
        {
            // Unity's overloaded bool is false for a destroyed object as well as for null, so a
            // destroyed manager is looked up again.
            if (!eventManager)
            {
                eventManager = FindObjectOfType (typeof (EventManager)) as EventManager;

                // With no manager in the scene this logs and returns null, and the static methods
                // below then throw on instance.eventDictionary.
                if (!eventManager)
                {
                    Debug.LogError("There needs to be one active EventManger script on a GameObject in your scene.");
				}
                else
                {
                    eventManager.Init(); 
                }
            }

            return eventManager;
        }
    }

    #endregion

    /// <summary>
    /// Each collection is created only if missing, so a second call keeps the registered listeners.
    /// </summary>
    void Init () {
        if (eventDictionary == null) {
            eventDictionary = new Dictionary<string, MyUnityEvent> ();
        }

        if (transientListeners == null) {
            transientListeners = new HashSet<UnityAction<object[]>>();
        }
    }

    public static void ClearTransient() {
        // Removes each transient listener from every event, including events it never joined. The
        // event entries themselves stay in the dictionary.
        instance.eventDictionary.Values.ForEach(unityEvent => instance.transientListeners.ForEach(unityEvent.RemoveListener));
        instance.transientListeners.Clear();
    }

    public static void StartListening(string eventName, UnityAction<object[]> listener, bool transient = false) {
        MyUnityEvent thisEvent = null;
        if (instance.eventDictionary.TryGetValue (eventName, out thisEvent)) {
            thisEvent.AddListener(listener);
        } else {
            thisEvent = new MyUnityEvent();
            thisEvent.AddListener(listener);
            instance.eventDictionary.Add(eventName, thisEvent);
        }

        if (transient) {
            instance.transientListeners.Add(listener);
        }
    }

    public static void StopListening (string eventName, UnityAction<object[]> listener) {
        // Checks the field rather than instance, so calling this before any manager is found does
        // not run the scene search or log an error.
        if (eventManager == null) return;
        MyUnityEvent thisEvent = null;
        if (instance.eventDictionary.TryGetValue (eventName, out thisEvent)) {
            thisEvent.RemoveListener (listener);
        }

        // The listener leaves the transient set even if it still listens to other events, so
        // ClearTransient will no longer remove it from those.
        instance.transientListeners.Remove(listener);
    }

    public static void TriggerEvent (string eventName, params object [] args) {
        MyUnityEvent thisEvent = null;
        // An event name with no listeners is silently ignored.
        if (instance.eventDictionary.TryGetValue (eventName, out thisEvent)) {
            thisEvent.Invoke(args);
        }
    }
}

public static class LinqExtension
{
    public static void ForEach<T>(this IEnumerable<T> source, System.Action<T> action)
    {
        foreach (T element in source)
            action(element);
    }
}
