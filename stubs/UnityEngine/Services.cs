// Stand-in for the Unity engine: the outside services (Analytics, crash reports, user reporting),
// which do no network work here, and the Serialization and Assertions types the game names.
using System;
using System.Collections.Generic;

namespace UnityEngine.Analytics
{
    public enum AnalyticsResult
    {
        Ok,
        NotInitialized,
        AnalyticsDisabled,
    }

    /// <summary>Records each event it is given in Recorded (stand-in only) instead of sending it.</summary>
    public static class AnalyticsEvent
    {
        public sealed class Record
        {
            public string eventName;
            public string name;
            public Dictionary<string, object> eventData;
        }

        public static readonly List<Record> Recorded = new List<Record>();

        public static AnalyticsResult LevelStart(string levelName, IDictionary<string, object> eventData = null)
            => Add("level_start", levelName, eventData);

        public static AnalyticsResult LevelComplete(string levelName, IDictionary<string, object> eventData = null)
            => Add("level_complete", levelName, eventData);

        public static AnalyticsResult LevelFail(string levelName, IDictionary<string, object> eventData = null)
            => Add("level_fail", levelName, eventData);

        public static AnalyticsResult LevelUp(string newLevelName, IDictionary<string, object> eventData = null)
            => Add("level_up", newLevelName, eventData);

        public static AnalyticsResult FirstInteraction(string actionId = null, IDictionary<string, object> eventData = null)
            => Add("first_interaction", actionId, eventData);

        private static AnalyticsResult Add(string eventName, string name, IDictionary<string, object> eventData)
        {
            Recorded.Add(new Record
            {
                eventName = eventName,
                name = name,
                eventData = eventData == null ? new Dictionary<string, object>() : new Dictionary<string, object>(eventData),
            });
            return AnalyticsResult.Ok;
        }
    }
}

namespace UnityEngine.CrashReportHandler
{
    public static class CrashReportHandler
    {
        /// <summary>Held only: no report is ever sent.</summary>
        public static bool enableCaptureExceptions { get; set; } = true;
    }
}

namespace Unity.Cloud.UserReporting.Plugin
{
    public static class UnityUserReporting
    {
        /// <summary>Null until Configure.</summary>
        public static UserReportingClient CurrentClient { get; private set; }

        public static void Configure() => CurrentClient = new UserReportingClient();
    }

    /// <summary>Keeps the summaries of the reports it is given (stand-in only); nothing is sent.</summary>
    public class UserReportingClient
    {
        public readonly List<string> SentReports = new List<string>();

        internal void SendUserReport(string summary) => SentReports.Add(summary);
    }

    /// <summary>A watcher that files a user report when triggered, if user reporting is configured.</summary>
    public class UserReportingMonitor : UnityEngine.MonoBehaviour
    {
        public string Summary = "Monitor triggered";

        public void Trigger() => UnityUserReporting.CurrentClient?.SendUserReport(Summary + ": " + GetType().Name);
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) => this.oldName = oldName;

        public string oldName { get; }
    }
}

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception
    {
        public AssertionException(string message, string userMessage)
            : base(userMessage == null ? message : message + "\n" + userMessage)
        {
        }
    }
}
