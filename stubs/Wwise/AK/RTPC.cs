// Stand-in for Wwise's AK.Wwise.RTPC: a named game parameter set on the sound engine stand-in.
using System;

namespace AK.Wwise
{
    [Serializable]
    public class RTPC
    {
        public string Name = "";

        public uint Id => AkSoundEngine.GetIDFromString(Name);

        public void SetGlobalValue(float value) => AkSoundEngine.SetRTPCValue(Name, value);
    }
}
