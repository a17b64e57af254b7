// Stand-in of the BepInEx plugin loader's logging for the ChurchGlass mod: a named log that
// writes its lines to standard output.
using System;

namespace BepInEx.Logging
{
    /// <summary>Writes each message as one line "&lt;name&gt; warning: message" (or error).</summary>
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName)
        {
            _name = sourceName;
        }

        public void LogWarning(object data) => Console.WriteLine(_name + " warning: " + data);

        public void LogError(object data) => Console.WriteLine(_name + " error: " + data);
    }
}
