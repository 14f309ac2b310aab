// Stand-in for Unity.Collections' NativeLeakDetection: the mode is kept; containers here are managed, so nothing leaks.
namespace Unity.Collections
{
    public enum NativeLeakDetectionMode
    {
        Disabled = 1,
        Enabled = 2,
        EnabledWithStackTrace = 3
    }

    public static class NativeLeakDetection
    {
        public static NativeLeakDetectionMode Mode { get; set; } = NativeLeakDetectionMode.Enabled;
    }
}
