namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// ForUserInterface loads the user's data file; VoicepackUpdate the optional one in the
    /// Updater folder.
    /// </summary>
    public enum DataStorageLoadType
    {
        ForUserInterface,
        VoicepackUpdate
    }
}
