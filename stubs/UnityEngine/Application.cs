// Stand-in for Unity's UnityEngine.Application: paths the player or a test sets; Quit asks wantsToQuit, sends OnApplicationQuit and ends the frame loop.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }

    public static partial class Application
    {
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "PotionShopStandIn");
        public static string streamingAssetsPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Data", "StreamingAssets");
        public static string dataPath { get; set; } = AppContext.BaseDirectory;
        public static string temporaryCachePath => Path.GetTempPath();
        public static string version { get; set; } = "1.0.0";
        public static string productName { get; set; } = "Potion Shop";
        public static string companyName { get; set; } = "";
        public static string unityVersion => "2020.3";
        public static int targetFrameRate { get; set; } = -1;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        /// <summary>
        /// These are fixed answers: batch mode, focused, LinuxPlayer and English, whatever the
        /// machine. Unity reports the real mode, focus, platform and system language.
        /// </summary>
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; }
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event Action<bool> focusChanged;

        public static void Quit() => Quit(0);

        /// <summary>
        /// The exit code is ignored and the process keeps running, because Quit only sets
        /// QuitRequested for the frame loop. Unity's player exits with the given code.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
                foreach (Func<bool> handler in wantsToQuit.GetInvocationList())
                    if (!handler())
                        return;
            foreach (var b in StandInEngine.Behaviours.ToArray())
                b.Send("OnApplicationQuit");
            quitting?.Invoke();
            StandInEngine.QuitRequested = true;
        }

        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
    }

    public enum SystemLanguage
    {
        Chinese = 6,
        English = 10,
        French = 14,
        German = 15,
        Japanese = 22,
        Korean = 23,
        Polish = 27,
        Portuguese = 28,
        Russian = 30,
        Spanish = 34,
        ChineseSimplified = 40,
        ChineseTraditional = 41,
        Unknown = 42
    }
}
