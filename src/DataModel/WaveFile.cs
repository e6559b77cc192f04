using System;
using System.IO;

namespace Jaltavia.EditVoicepack.DataModel
{
    internal class WaveFile
    {
        public WaveFile(Stream stream) { throw new NotImplementedException("Read the simulator's voice pack: GvpHandler, GvpVoiceNameCollection, WaveFile, and the RIFF view through MemoryMappedFile"); }

        public uint SampleLength { get; private set; }
        public byte[] GetChangedSpeedPwmWaveData(float tempo, float pitchSemitones, int todo) { throw new NotImplementedException("Generate a simulator's voice pack: GvpGenerator, and WaveFile's audio (SoundTouch for tempo and pitch)"); }
    }
}
