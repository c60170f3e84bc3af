// Stand-in for the Unity engine: Debug writes to the console; errors and exceptions are also
// kept (stand-in only: Debug.loggedErrors) so a test can fail on them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>Stand-in only: every error and exception logged, in order.</summary>
        public static readonly List<string> loggedErrors = new List<string>();

        /// <summary>A release build.</summary>
        public static bool isDebugBuild => false;

        public static void Log(object message) => Console.WriteLine(message);

        public static void LogFormat(string format, params object[] args) => Console.WriteLine(format, args);

        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);

        public static void LogError(object message)
        {
            loggedErrors.Add(message?.ToString());
            Console.Error.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception)
        {
            loggedErrors.Add(exception.ToString());
            Console.Error.WriteLine("Exception: " + exception);
        }
    }
}
