// A stand-in for the Unity engine: Application, the player's settings and paths, and Quit.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16
    }

    public static class Application
    {
        static string s_Company, s_Product;

        internal static void Reset() { s_Company = s_Product = null; targetFrameRate = -1; runInBackground = false; }

        // Ends the player after the current frame; OnApplicationQuit runs and the process exits with this code.
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            EnginePlayer.s_QuitRequested = true;
            EnginePlayer.s_ExitCode = exitCode;
        }

        /// <summary>
        /// Fixed in this stub: isPlaying and isFocused are always true and isEditor false, where
        /// Unity reports the real play mode and focus.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isBatchMode => Array.Exists(EnginePlayer.s_Args, a => string.Equals(a, "-batchmode", StringComparison.OrdinalIgnoreCase));
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Fixed here, unlike Unity, which reports the version of the engine actually running.
        /// </summary>
        public static string unityVersion => "6000.0.0f1";

        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;

        // Build settings: the player assembly's Company and Product; without them, Unity's default company and the player's name.
        public static string companyName => EnginePlayer.CompanyName ?? (s_Company ??= EntryAttribute<AssemblyCompanyAttribute>()?.Company ?? "DefaultCompany");
        public static string productName => EnginePlayer.ProductName ?? (s_Product ??= EntryAttribute<AssemblyProductAttribute>()?.Product ?? Assembly.GetEntryAssembly()?.GetName().Name ?? "Player");

        static T EntryAttribute<T>() where T : Attribute
        {
            var a = Assembly.GetEntryAssembly();
            return a == null ? null : (T)Attribute.GetCustomAttribute(a, typeof(T));
        }

        // $XDG_CONFIG_HOME (or ~/.config) / company / product, made on first use.
        public static string persistentDataPath
        {
            get
            {
                string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config))
                    config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                string path = Path.Combine(config, companyName, productName);
                Directory.CreateDirectory(path);
                return path;
            }
        }
        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(Path.GetTempPath(), companyName, productName);
                Directory.CreateDirectory(path);
                return path;
            }
        }
        /// <summary>
        /// The program's base directory here, not the data folder the Unity player points to.
        /// </summary>
        public static string dataPath => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
    }
}
