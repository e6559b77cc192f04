/*
 * Two special group kinds, one for ICAO and one for FAA phraseology.
 */
namespace Jaltavia.EditVoicepack.DataModel
{
    public enum SpecialGroupType
    {
        IcaoPhraseology,
        FaaPhraseology
    }
}
