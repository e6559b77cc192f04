namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// The kind of voice pack entry a modification changes; Undefined is no kind at all. The name
    /// starts a modification's full identifier and is kept in the data file.
    /// </summary>
    public enum ModificationType
    {
        Undefined = 0,

        /// <summary>
        /// The phrase and the audio of a voice pack identifier.
        /// </summary>
        Phrase
    }
}
