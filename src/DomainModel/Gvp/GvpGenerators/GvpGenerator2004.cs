/*
 * Builds voicepacks in the "FS2K4" format, turning each phrase's curly braces into angle brackets,
 * so "{callsign} cleared" becomes "<callsign> cleared".
 */
using System;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using Jaltavia.EditVoicepack.DomainModel.Gvp;

namespace Jaltavia.EditVoicepack.DomainModel.Gvp.GvpGenerators
{
    internal class GvpGenerator2004 : GvpGenerator
    {
        public GvpGenerator2004(CancelationRequester cancelationRequester) : base(cancelationRequester)
        {
        }

        protected override string TargetFormatId
        {
            get { return "FS2K4"; }
        }

        protected override string TransformPhrase(string phrase)
        {
            return phrase.Replace("{", "<").Replace("}", ">");
        }
    }
}
