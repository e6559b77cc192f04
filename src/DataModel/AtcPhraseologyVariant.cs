/*
 * Selects the ATC phraseology a data storage uses: built-in, ICAO or FAA.
 */
namespace Jaltavia.EditVoicepack.DataModel
{
    public enum AtcPhraseologyVariant
    {
        BuildIn,
        Icao,
        Faa
    }
}
