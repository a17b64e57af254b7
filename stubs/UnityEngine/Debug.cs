// Stand-in of the Unity engine for the ChurchGlass mod: Debug logging and Application.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        /// <summary>Whether log messages are also written to standard error (the host may turn this off).</summary>
        public static bool WriteToConsole = true;

        public static void LogError(object message)
        {
            Emit(message?.ToString() ?? "Null", "", LogType.Error);
        }

        public static void LogException(Exception exception)
        {
            Emit(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }

        private static void Emit(string message, string stackTrace, LogType type)
        {
            if (WriteToConsole)
            {
                string prefix = type == LogType.Log ? "" : type + ": ";
                Console.Error.WriteLine(prefix + message);
                if (type == LogType.Exception && stackTrace.Length > 0)
                {
                    Console.Error.WriteLine(stackTrace);
                }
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

        public static int exitCode;

        public static bool runInBackground;

        public static void Quit()
        {
            Quit(0);
        }

        public static void Quit(int exitCode)
        {
            quitRequested = true;
            Application.exitCode = exitCode;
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
