// Stand-in for BepInEx.Logging.ManualLogSource: writes one console line per call, "[Level  :    Source] message".
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        private void Write(string level, object data)
        {
            // Writes straight to the console; BepInEx instead raises LogEvent for listeners.
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + (SourceName ?? "").PadLeft(10) + "] " + data);
        }

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);
    }
}
