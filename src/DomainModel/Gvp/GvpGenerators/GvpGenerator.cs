using System;
using Jaltavia.EditVoicepack.DataModel;

namespace Jaltavia.EditVoicepack.DomainModel.Gvp.GvpGenerators
{
    internal abstract class GvpGenerator
    {
        protected GvpGenerator(CancelationRequester cancelationRequester) { }

        protected abstract string TargetFormatId { get; }
        protected virtual string TransformPhrase(string phrase) { throw new NotImplementedException("Generate a simulator's voice pack: GvpGenerator, and WaveFile's audio (SoundTouch for tempo and pitch)"); }
        protected virtual byte[] GetWaveFileData(WaveFile waveFile, float tempo, float pitchSemitones) { throw new NotImplementedException("Generate a simulator's voice pack: GvpGenerator, and WaveFile's audio (SoundTouch for tempo and pitch)"); }
    }
}
