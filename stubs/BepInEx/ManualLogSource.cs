// Stand-in for BepInEx 5 (namespace BepInEx.Logging): ManualLogSource, writing lines to the console
// in the form BepInEx's console uses.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
