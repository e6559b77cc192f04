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
        // The progress report shows the stages above as 0.5 to 0.8; these two follow them.
        DownloadingUpdates = 9,
        Completed = 10
    }
}
