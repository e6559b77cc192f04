using System;
using System.Collections.Generic;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// Called once, as soon as every data storage being created has been loaded.
    /// </summary>
    public delegate void DataStoragesAvailableCallback(IEnumerable<DataStorage> dataStorages);

    /// <summary>
    /// Reports the stage of the slowest data storage load and the fraction done.
    /// </summary>
    public delegate void CreateDataStorageProgressCallback(string description, double fraction);

    /// <summary>
    /// Starts the download of the updates received after the given partition key.
    /// </summary>
    public delegate IAsyncResult BeginDownloadUpdatesCallback(GvpContentIdentifier gvpContentIdentifier, string lastReceivedUpdatesPartitionKey);

    /// <summary>
    /// Ends a download started by <see cref="BeginDownloadUpdatesCallback"/> into the storage.
    /// </summary>
    public delegate void EndDownloadUpdatesCallback(IAsyncResult asyncResult, DataStorage dataStorage);
}
