// Stand-in for Unity's UnityEngine.CrashReportHandler.CrashReportHandler: keeps the metadata a crash report would carry.
using System.Collections.Generic;

namespace UnityEngine.CrashReportHandler
{
    public static partial class CrashReportHandler
    {
        static readonly Dictionary<string, string> Metadata = new Dictionary<string, string>();

        public static void SetUserMetadata(string key, string value)
        {
            if (value == null)
                Metadata.Remove(key);
            else
                Metadata[key] = value;
        }
    }
}
