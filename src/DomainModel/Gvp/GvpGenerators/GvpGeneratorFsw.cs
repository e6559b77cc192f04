/*
 * Builds voicepacks in the "FSW" format, taking each sound's bytes from GetChangedSpeedPwmWaveData
 * with the requested tempo, semitone pitch shift and a fixed argument of 8.
 */
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using Jaltavia.EditVoicepack.DomainModel.Gvp;

namespace Jaltavia.EditVoicepack.DomainModel.Gvp.GvpGenerators
{
    internal class GvpGeneratorFsw : GvpGenerator
    {
        public GvpGeneratorFsw(CancelationRequester cancelationRequester) : base(cancelationRequester)
        {
        }

        protected override string TargetFormatId
        {
            get { return "FSW"; }
        }

        protected override byte[] GetWaveFileData(WaveFile waveFile, float tempo, float pitchSemitones)
        {
            return waveFile.GetChangedSpeedPwmWaveData(tempo, pitchSemitones, 8);
        }
    }
}
