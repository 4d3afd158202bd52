// Stand-in for the Unity engine's Application, PlayerPrefs, Debug, Mathf and Color: not Unity, only what lets the launcher's scripts run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>
        /// The game's data folder: by default the folder of the running program.
        /// </summary>
        public static string dataPath = AppContext.BaseDirectory.TrimEnd('/', '\\');
        /// <summary>
        /// The game's version: by default the version of the entry assembly.
        /// </summary>
        public static string version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3);
        public static event Action quitting;

        /// <summary>
        /// No browser here: prints the URL.
        /// </summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("OpenURL: " + url);
        }
        public static void Quit()
        {
            if (quitting != null) quitting();
        }
    }

    /// <summary>
    /// Kept in a file in Application.dataPath, so that it lasts from one run to the next.
    /// </summary>
    public static class PlayerPrefs
    {
        private static string file { get { return Path.Combine(Application.dataPath, "PlayerPrefs.json"); } }
        private static Dictionary<string, string> Load()
        {
            return File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
        }
        private static void Save(Dictionary<string, string> prefs)
        {
            Directory.CreateDirectory(Application.dataPath);
            File.WriteAllText(file, JsonSerializer.Serialize(prefs));
        }
        public static bool HasKey(string key) { return Load().ContainsKey(key); }
        public static string GetString(string key) { return Load().TryGetValue(key, out string value) ? value : ""; }
        public static void SetString(string key, string value)
        {
            Dictionary<string, string> prefs = Load();
            prefs[key] = value;
            Save(prefs);
        }
        public static void DeleteKey(string key)
        {
            Dictionary<string, string> prefs = Load();
            prefs.Remove(key);
            Save(prefs);
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
    }

    public static class Mathf
    {
        public static float Round(float f) { return (float)Math.Round(f); }
    }

    public struct Color
    {
        public float r, g, b;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; }
    }
}
