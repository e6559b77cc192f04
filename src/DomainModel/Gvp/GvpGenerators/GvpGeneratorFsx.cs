/*
 * Builds voicepacks tagged with the "FSX" target format id and otherwise keeps all GvpGenerator
 * behaviour, passing its CancelationRequester straight to the base.
 */
using Jaltavia.EditVoicepack.DomainModel.Exceptions;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using Jaltavia.EditVoicepack.DomainModel.Gvp;

namespace Jaltavia.EditVoicepack.DomainModel.Gvp.GvpGenerators
{
    internal class GvpGeneratorFsx : GvpGenerator
    {
        public GvpGeneratorFsx(CancelationRequester cancelationRequester) : base(cancelationRequester)
        {
        }

        protected override string TargetFormatId
        {
            get { return "FSX"; }
        }
    }
}
