// Stand-in for Unity's UnityEngine.Screen, Resolution, FullScreenMode, QualitySettings and Cursor: a headless display that keeps what is set.
using System;

namespace UnityEngine
{
    public enum FullScreenMode
    {
        FullScreenWindow = 1,
        Windowed = 3
    }

    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public static partial class Screen
    {
        static Resolution _current = new Resolution { width = 1920, height = 1080, refreshRate = 60 };

        public static int width => _current.width;
        public static int height => _current.height;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => _current;
        /// <summary>
        /// This stub lists only the current resolution, whereas Unity lists every mode the display
        /// supports.
        /// </summary>
        public static Resolution[] resolutions => new[] { _current };

        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
        {
            _current = new Resolution { width = width, height = height, refreshRate = preferredRefreshRate == 0 ? _current.refreshRate : preferredRefreshRate };
            fullScreenMode = fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }
    }

    public static partial class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static partial class Cursor
    {
    }
}
