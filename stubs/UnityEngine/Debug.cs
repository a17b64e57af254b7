// Stand-in of the Unity engine for the ChurchGlass mod: error logging (for the stand-in's own errors) and Application.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Exception
    }

    /// <summary>Writes the stand-in's errors (failing lifecycle methods and coroutines) to standard error and to logMessageReceived.</summary>
    internal static class Debug
    {
        internal static void LogError(string message)
        {
            Emit(message, "", LogType.Error);
        }

        internal static void LogException(Exception exception)
        {
            Emit(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }

        private static void Emit(string message, string stackTrace, LogType type)
        {
            Console.Error.WriteLine(type + ": " + message);
            if (stackTrace.Length > 0)
            {
                Console.Error.WriteLine(stackTrace);
            }
            Application.RaiseLog(message, stackTrace, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>Set by Quit; the host stops running frames when it sees it.</summary>
        public static bool quitRequested;

        /// <summary>The host's exit code once the mod has quit (the mod sets none, so it stays 0).</summary>
        public static int exitCode;

        public static bool runInBackground;

        public static void Quit()
        {
            quitRequested = true;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback handlers = logMessageReceived;
            if (handlers == null)
            {
                return;
            }
            foreach (LogCallback h in handlers.GetInvocationList())
            {
                try
                {
                    h(condition, stackTrace, type);
                }
                catch (Exception e)
                {
                    // A failing listener must not recurse into logging.
                    Console.Error.WriteLine("Exception in a log listener: " + e.Message);
                }
            }
        }
    }
}
