using System;

namespace Jaltavia.EditVoicepack.DataModel.Gvp
{
    internal static class GvpVoiceNameCollection
    {
        public static int VoiceNumberFromName(string name) { throw new NotImplementedException("Read the simulator's voice pack: GvpHandler, GvpVoiceNameCollection, WaveFile, and the RIFF view through MemoryMappedFile"); }
        public static string VoiceNameFromNumber(int voiceNumber) { throw new NotImplementedException("Read the simulator's voice pack: GvpHandler, GvpVoiceNameCollection, WaveFile, and the RIFF view through MemoryMappedFile"); }
    }
}
