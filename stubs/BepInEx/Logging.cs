// Stand-in for BepInEx.Logging: a named log source that prints each line with its level.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line written by any source, as printed; the host and tests listen here.</summary>
        public static event Action<string> LineWritten;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }
    }
}
