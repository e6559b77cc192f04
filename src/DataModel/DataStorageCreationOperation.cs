namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// The stages of a data storage load, in the order they run: the progress report takes the
    /// lowest stage of all loads, so the order and the values matter.
    /// </summary>
    internal enum DataStorageCreationOperation
    {
        Intializing = 0,
        LoadingFlightSimulatorAtcVoiceFiles,
        LoadingEditVoicepackData,
        Loading3rdPartyModifications,
        DownloadingUpdates,
        Completed
    }
}
