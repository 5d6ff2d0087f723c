// Stand-in for the BepInEx mod loader: the plug-in attribute, its base class and console logging.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { }
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }
    }

    public class ManualLogSource
    {
        private readonly string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogError(object data) { Log("Error", data); }

        // One line a message: engine time, level and source.
        private void Log(string level, object data)
        {
            Console.WriteLine(UnityEngine.Time.time.ToString("0.00") + " [" + level + ":" + SourceName + "] " + data);
        }
    }
}
