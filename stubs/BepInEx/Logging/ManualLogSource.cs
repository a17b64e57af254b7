// Stand-in of the BepInEx plugin loader's logging for the ChurchGlass mod: a named log source
// that writes its lines to standard output.
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// A named log. Each message becomes one line "[Level  :Source] message" on standard output;
    /// nothing is passed on to the engine's log.
    /// </summary>
    public class ManualLogSource
    {
        private static readonly object Gate = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            // One lock for all sources keeps lines from different threads whole.
            lock (Gate)
            {
                Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
                Console.Out.Flush();
            }
        }
    }
}
