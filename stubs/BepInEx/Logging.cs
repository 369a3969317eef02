// Stand-in for BepInEx's log source: each line goes to stdout tagged with level and source.
using System;

namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data)
        {
            System.Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
            System.Console.Out.Flush();
        }
    }
}
