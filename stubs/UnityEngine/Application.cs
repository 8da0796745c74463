// Stands in for the Unity engine: the application, its log, JSON, resources and small helpers.
// Only the members that src/ calls.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13 }

    public static class Application
    {
        public static RuntimePlatform platform = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static bool isBatchMode = Environment.GetCommandLineArgs().Contains("-batchmode");
        public static bool isEditor;
        public static bool runInBackground;
        public static int targetFrameRate = -1;
        /// <summary>Line 2 of the build's app.info (StandInPlayer.Open); line 1 is the company.</summary>
        public static string productName = "";
        /// <summary>Ends the frame loop after the current frame (StandInPlayer.Run).</summary>
        public static void Quit(int exitCode = 0) { StandInPlayer.ExitCode ??= exitCode; }
    }

    public static class QualitySettings { public static int vSyncCount; }

    public static class Screen
    {
        public static int width => 1600;
        public static int height => 900;
    }

    /// <summary>Writes to the file after -logFile when given, else to standard error.</summary>
    public static class Debug
    {
        static readonly object writing = new object();
        static readonly string logFile = CommandLineValue("-logFile");

        public static void LogWarning(object message) { Write("Warning: " + message); }
        public static void LogException(Exception exception) { Write(exception.ToString()); }

        static void Write(string line)
        {
            lock (writing)
                if (logFile == null) Console.Error.WriteLine(line);
                else File.AppendAllText(logFile, line + Environment.NewLine);
        }

        static string CommandLineValue(string key)
        {
            string[] arguments = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(arguments, key);
            return index >= 0 && index + 1 < arguments.Length ? arguments[index + 1] : null;
        }
    }

    /// <summary>Unity's JSON on the public fields of [Serializable] classes, handed on to System.Text.Json.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>Malformed JSON throws ArgumentException, as Unity's does.</summary>
        public static T FromJson<T>(string json)
        {
            try { return JsonSerializer.Deserialize<T>(json, Options); }
            catch (JsonException exception) { throw new ArgumentException("JSON parse error: " + exception.Message, exception); }
        }

        public static string ToJson(object value) { return JsonSerializer.Serialize(value, value.GetType(), Options); }
    }

    /// <summary>Loads a TextAsset from the build's &lt;Name&gt;_Data/Resources/&lt;path&gt;.json or .txt; other kinds load nothing.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(TextAsset) || StandInPlayer.DataPath == null) return null;
            foreach (string extension in new[] { ".json", ".txt" })
            {
                string file = Path.Combine(StandInPlayer.DataPath, "Resources", path + extension);
                if (File.Exists(file)) return (T)(Object)new TextAsset(File.ReadAllText(file));
            }
            return null;
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Math.Clamp(t, 0f, 1f); }
        public static int RoundToInt(float value) { return (int)Math.Round(value); }
    }
}
