/*
 * Loads one voicepack data model per distinct GVP content identifier found among the installed
 * flight simulators, each on a thread-pool worker. The calling thread polls the workers, reports
 * progress, hands out the finished storages and rethrows a load error. A worker builds a
 * GvpHandler and a DataStorage, loads the saved data, starts an update download, imports
 * third-party modification packages and then finishes the download. Imported packages are merged
 * into developer and product groups on the static SynchronizationContext, in batches. Each storage
 * also computes which modifications apply, from group inclusion and third-party precedence, and
 * keeps the FAA and ICAO phraseology groups mutually exclusive.
 */
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.Extensions;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// Root group of one data model: its name is the content identifier's text, Storage returns
    /// itself and IsIncluded is fixed at true, so inclusion inherited from the root always starts
    /// as included.
    /// </summary>
    public class DataStorage : Group
    {
        private readonly GvpHandler gvpHandler;
        private bool suppressUndoBuffer;
        /// <summary>
        /// Null until LoadThirdPartyPackages publishes it; afterwards a read-only list sorted by
        /// developer name.
        /// </summary>
        internal IList<ThirdPartyDeveloper> ThirdPartyDevelopers { get; private set; }

        /// <summary>
        /// Holds one group per type; SetSpecialGroup uses Add, so registering a type twice throws,
        /// and GetSpecialGroup throws for a type never registered.
        /// </summary>
        private readonly Dictionary<SpecialGroupType, Group> specialGroups = new Dictionary<SpecialGroupType, Group>();
        /// <summary>
        /// Filled by LoadThirdPartyPackages in newest-first timestamp order;
        /// GetAppliedModifications walks it in its own order, so an earlier entry wins a key over a
        /// later one.
        /// </summary>
        private readonly ModificationCollection orderedThirdPartyModifications = new ModificationCollection();

        /// <summary>
        /// Per-load record shared by the worker that fills it and the polling loop in
        /// CreateDataStorages that reads it.
        /// </summary>
        private class CreateDataStorageState
        {
            public Exception Error { get; set; }

            /// <summary>
            /// Volatile because the polling thread reads Result while the worker may still be
            /// running, to hand out storages before every load has finished.
            /// </summary>
            private volatile DataStorage result;

            public DataStorage Result
            {
                get
                {
                    return result;
                }
                set
                {
                    result = value;
                }
            }
            public CancelationRequester CancelationRequester { get; set; }
            /// <summary>
            /// Written by the worker at each stage and read without locking by the polling loop; it
            /// only drives progress reporting.
            /// </summary>
            public DataStorageCreationOperation CurrentOperation { get; set; }
            public FlightSimInfo FlightSimInfo { get; set; }
            public DataStorageLoadType LoadType { get; set; }
            public BeginDownloadUpdatesCallback BeginDownloadUpdatesCallback { get; set; }
            public EndDownloadUpdatesCallback EndDownloadUpdatesCallback { get; set; }
            /// <summary>
            /// Set in the worker's finally block so the polling loop is released on success and
            /// failure alike; the loop closes it after dequeuing the state.
            /// </summary>
            public System.Threading.ManualResetEvent CompletedEvent { get; set; } = new System.Threading.ManualResetEvent(initialState: false);
            /// <summary>
            /// Null means the installations must be scanned for packages; a non-null list, even an
            /// empty one, is used as the complete set of package paths.
            /// </summary>
            public IEnumerable<string> PreDiscoveredThirdPartyModificationPaths { get; set; }
        }

        internal DataStorage(GvpHandler gvpHandler) : base(gvpHandler.GvpContentIdentifier.ToString(), null)
        {
            this.gvpHandler = gvpHandler;
            // Third-party modifications reach AllModifications through the monitor built over this
            // storage and orderedThirdPartyModifications.
            this.AllModifications = new ModificationMonitor(this, orderedThirdPartyModifications).List;
            // The DuplicationMonitor is given this storage and is not kept in a field.
            new DuplicationMonitor(this);
        }

        /// <summary>
        /// Returns the loaded storages once every queued load has ended, or rethrows the chosen
        /// load error; dataStoragesAvailableCallback is called at most once, possibly before the
        /// return, and never when an error is rethrown.
        /// </summary>
        public static IEnumerable<DataStorage> CreateDataStorages(
            DataStorageLoadType loadType,
            int soundTouchCombatibilityLevel,
            DataStoragesAvailableCallback dataStoragesAvailableCallback = null,
            CreateDataStorageProgressCallback progressCallback = null,
            BeginDownloadUpdatesCallback beginDownloadUpdatesCallback = null,
            EndDownloadUpdatesCallback endDownloadUpdatesCallback = null,
            CancelationRequester cancelationRequester = null,
            string preDiscoveredThirdPartyModificationPathsXmlFilePath = null
        )
        {
            // Without one from the caller, the loads get a requester of their own: a failing load
            // requests cancelation on it, which must not reach the shared CancelationRequester.None.
            cancelationRequester = cancelationRequester ?? new CancelationRequester();
            // Content identifiers already queued; several simulator instances can share one
            // identifier but only one load per identifier runs.
            List<GvpContentIdentifier> processedSet = new List<GvpContentIdentifier>();
            Queue<CreateDataStorageState> foundDataStorageQueue = new Queue<CreateDataStorageState>();
            List<FlightSimInfo> flightSimulatorInstances = new List<FlightSimInfo>(FlightSimInfo.GetFlightSimulatorInstances());
            // Booleans compare false before true, so instances whose definition id is the FSX
            // identifier sort last and any other instance with the same content identifier is
            // queued in their place.
            flightSimulatorInstances.Sort((x, y) =>
            {
                var xIsMsfs = x.FlightSimulatorDefinition.Id == MicrosoftFlightSimulatorXDefinition.Identifier;
                var yIsMsfs = y.FlightSimulatorDefinition.Id == MicrosoftFlightSimulatorXDefinition.Identifier;
                return xIsMsfs.CompareTo(yIsMsfs);
            });
            XmlDocument preDiscoveredDoc = null;
            // The pre-discovered path file is loaded before any work is queued, so a load failure
            // here throws straight to the caller.
            if (string.IsNullOrEmpty(preDiscoveredThirdPartyModificationPathsXmlFilePath) == false)
            {
                preDiscoveredDoc = new XmlDocument();
                preDiscoveredDoc.Load(preDiscoveredThirdPartyModificationPathsXmlFilePath);
            }
            foreach (var info in flightSimulatorInstances)
            {
                GvpContentIdentifier key = info.FlightSimulatorDefinition.GvpContentIdentifier;
                // Only definitions marked as GVP sources are loaded, and only the first instance
                // per identifier in sorted order.
                if (processedSet.Contains(key) == false
                    && info.FlightSimulatorDefinition.IsGvpSource)
                {
                    processedSet.Add(key);
                    CreateDataStorageState state = new CreateDataStorageState();
                    state.FlightSimInfo = info;
                    state.CancelationRequester = cancelationRequester;
                    state.LoadType = loadType;
                    state.BeginDownloadUpdatesCallback = beginDownloadUpdatesCallback;
                    state.EndDownloadUpdatesCallback = endDownloadUpdatesCallback;
                    foundDataStorageQueue.Enqueue(state);
                    // Set before QueueUserWorkItem so the worker always sees the extracted paths.
                    state.PreDiscoveredThirdPartyModificationPaths = ExtractPreDiscoveredThirdPartyModificationPaths(preDiscoveredDoc, key);
                    System.Threading.ThreadPool.QueueUserWorkItem(PerformDataStorageLoad, state);
                }
            }
            Exception caughtException = null;
            List<DataStorage> foundDataStorageList = new List<DataStorage>();
            double lastProgressPercent = -1;
            // Number of storages expected before the early callback fires; lowered when a load
            // ends in error without a result.
            int totalToDiscover = foundDataStorageQueue.Count;
            // With no callback there is nothing to send, so it counts as already sent.
            bool isFirstAvailableListSent = dataStoragesAvailableCallback == null;
            while (foundDataStorageQueue.Count > 0)
            {
                CreateDataStorageState foundDataStorageState = foundDataStorageQueue.Peek();
                // Waits at most 100 ms on the oldest queued load; the loads finish in any order,
                // but the queue is drained in start order.
                if (foundDataStorageState.CompletedEvent.WaitOne(100) == false)
                {
                    // While waiting, storages whose Result is already published are collected, so
                    // the callback can fire before third-party loading and downloads finish.
                    foreach (var state in foundDataStorageQueue)
                    {
                        if (state.Result != null
                            && foundDataStorageList.Contains(state.Result) == false)
                        {
                            foundDataStorageList.Add(state.Result);
                            if (isFirstAvailableListSent == false
                                && foundDataStorageList.Count == totalToDiscover)
                            {
                                isFirstAvailableListSent = true;
                                // The callback receives the same list instance that is later
                                // returned, and it can still grow afterwards only if it was sent
                                // early.
                                dataStoragesAvailableCallback(foundDataStorageList);
                            }
                        }
                    }
                    // Progress follows the least advanced load still in the queue; starting from
                    // Completed assumes Completed is the highest operation value.
                    DataStorageCreationOperation currentOperation = DataStorageCreationOperation.Completed;
                    foreach (var state in foundDataStorageQueue)
                    {
                        if (state.CurrentOperation < currentOperation)
                        {
                            currentOperation = state.CurrentOperation;
                        }
                    }
                    int postLoadDataStorageStatesRemaining = 5;
                    int totalLoadOperations = 5 + postLoadDataStorageStatesRemaining;
                    // Out of ten steps, an operation with a value up to 3 gets 5 added: a value of
                    // 2 gives (2 + 5) / 10 = 0.7, a value of 4 gives 4 / 10 = 0.4.
                    var progressPercent = ((int)currentOperation + ((int)currentOperation > 3 ? 0 : postLoadDataStorageStatesRemaining))
                        / (double)totalLoadOperations;
                    // Reports only when the percentage changed; lastProgressPercent moves only
                    // when a report was actually sent.
                    if (progressPercent != lastProgressPercent)
                    {
                        string progressDescription = null;
                        switch (currentOperation)
                        {
                            case DataStorageCreationOperation.Intializing:
                                progressDescription = "Initializing";
                                break;
                            case DataStorageCreationOperation.LoadingFlightSimulatorAtcVoiceFiles:
                                progressDescription = "Loading flight simulator ATC voice files...";
                                break;
                            case DataStorageCreationOperation.LoadingEditVoicepackData:
                                progressDescription = "Loading EditVoicepack data files...";
                                break;
                            case DataStorageCreationOperation.Loading3rdPartyModifications:
                                progressDescription = "Loading 3rd party ATC modifications...";
                                break;
                            case DataStorageCreationOperation.DownloadingUpdates:
                                progressDescription = "Downloading updates...";
                                break;
                            default:
                                {
                                    try
                                    {
                                        // Throwing and catching gives the telemetry an exception
                                        // with a stack trace while progress polling carries on.
                                        throw new NotImplementedException("Unknown progress state: " + currentOperation.ToString());
                                    }
                                    catch (Exception ex)
                                    {
                                        Telemetry.TrackException(ex);
                                    }
                                    break;
                                }
                            case DataStorageCreationOperation.Completed:
                                break;
                        }
                        if (string.IsNullOrEmpty(progressDescription) == false
                            && progressCallback != null)
                        {
                            progressCallback(progressDescription, progressPercent);
                            lastProgressPercent = progressPercent;
                        }
                    }
                    // Keeps polling the same head of the queue until its event is set.
                    continue;
                }
                foundDataStorageState = foundDataStorageQueue.Dequeue();
                if (foundDataStorageState.Result != null
                    && foundDataStorageList.Contains(foundDataStorageState.Result) == false)
                {
                    foundDataStorageList.Add(foundDataStorageState.Result);
                }
                // The worker set the event in its finally block, so the handle is no longer waited
                // on.
                foundDataStorageState.CompletedEvent.Close();
                if (foundDataStorageState.Error != null)
                {
                    // The first error is kept unless a later error is not an
                    // OperationCanceledException, so a cancelation in one load never hides a real
                    // failure from another load.
                    if (caughtException == null
                        || foundDataStorageState.Error is OperationCanceledException == false)
                    {
                        caughtException = foundDataStorageState.Error;
                    }
                    // A result that exists was added to the list just above, so in practice this
                    // lowers the expected count only for loads that failed without a result.
                    if (foundDataStorageState.Result == null
                        || foundDataStorageList.Contains(foundDataStorageState.Result) == false)
                    {
                        totalToDiscover--;
                    }
                }
            }
            if (caughtException != null)
            {
                // Thrown only after every load has ended, so no worker is still touching its
                // state.
                caughtException.Rethrow();
            }
            // Sends the final list when the early callback never fired, for example when loads
            // failed or all finished between polls.
            if (isFirstAvailableListSent == false)
            {
                if (dataStoragesAvailableCallback != null)
                {
                    dataStoragesAvailableCallback(foundDataStorageList);
                }
            }
            return foundDataStorageList;
        }

        /// <summary>
        /// Returns null when no file was given, so the worker scans the installations; otherwise
        /// returns the paths listed for this identifier, which may be empty.
        /// </summary>
        private static IEnumerable<string> ExtractPreDiscoveredThirdPartyModificationPaths(XmlDocument preDiscoveredDoc, GvpContentIdentifier gvpContentIdentifier)
        {
            if (preDiscoveredDoc == null)
            {
                return null;
            }
            var nsManager = new XmlNamespaceManager(new NameTable());
            nsManager.AddNamespace("ns", "http://www.editvoicepack.com/EditVoicepack/ThirdPartyMods/1");
            // Selects the path attribute of every ThirdPartyMod under the DataStorage element
            // whose gvpContentIdentifier attribute equals the identifier's ToString text.
            var nodes = preDiscoveredDoc.SelectNodes($"ns:EvpThirdPartyMods/ns:DataStorage[@gvpContentIdentifier='{gvpContentIdentifier}']/ns:ThirdPartyMod/@path", nsManager);
            var list = new List<string>();
            foreach (XmlAttribute attrb in nodes)
            {
                list.Add(attrb.Value);
            }
            return list.AsReadOnly();
        }

        /// <summary>
        /// Worker body for one content identifier; each stage updates CurrentOperation, and
        /// cancelation is checked between stages.
        /// </summary>
        private static void PerformDataStorageLoad(object state)
        {
            var loadState = (CreateDataStorageState)state;
            try
            {
                FileDataMapper dataMapper = new FileDataMapper();
                GvpContentIdentifier gvpContentIdentifier = loadState.FlightSimInfo.FlightSimulatorDefinition.GvpContentIdentifier;
                loadState.CurrentOperation = DataStorageCreationOperation.LoadingFlightSimulatorAtcVoiceFiles;
                GvpHandler gvpHandler = new GvpHandler(loadState.FlightSimInfo.CurrentOriginalGvpFullPath, gvpContentIdentifier);
                // Once cancelation is requested, for example by a sibling load that failed, this
                // load stops at its next check.
                loadState.CancelationRequester.ThrowIfCancelationRequested();
                loadState.CurrentOperation = DataStorageCreationOperation.LoadingEditVoicepackData;
                DataStorage storage = new DataStorage(gvpHandler);
                dataMapper.Load(storage, gvpContentIdentifier, loadState.LoadType);
                loadState.CancelationRequester.ThrowIfCancelationRequested();
                // Published before third-party packages load, so the polling thread can hand out
                // the storage early.
                loadState.Result = storage;
                IAsyncResult beginDownloadUpdatesResult = null;
                // The download starts before the third-party scan so both run at the same time;
                // LastReceivedUpdatesPartitionKey comes from the data the mapper just loaded.
                if (loadState.BeginDownloadUpdatesCallback != null)
                {
                    beginDownloadUpdatesResult = loadState.BeginDownloadUpdatesCallback(gvpContentIdentifier, loadState.Result.LastReceivedUpdatesPartitionKey);
                }
                loadState.CurrentOperation = DataStorageCreationOperation.Loading3rdPartyModifications;
                loadState.Result.LoadThirdPartyPackages(loadState);
                loadState.CancelationRequester.ThrowIfCancelationRequested();
                // The download is finished only when one was begun, and after the third-party
                // packages are in place.
                if (beginDownloadUpdatesResult != null)
                {
                    loadState.CurrentOperation = DataStorageCreationOperation.DownloadingUpdates;
                    if (loadState.EndDownloadUpdatesCallback != null)
                    {
                        loadState.EndDownloadUpdatesCallback(beginDownloadUpdatesResult, loadState.Result);
                    }
                }
            }
            catch (Exception ex)
            {
                // Recorded for the polling thread, and cancelation is requested on the shared
                // requester so the other loads stop early.
                loadState.Error = ex;
                loadState.CancelationRequester.RequestCancelation();
            }
            finally
            {
                // Always set so the polling loop cannot wait forever on this state.
                loadState.CompletedEvent.Set();
            }
        }

        /// <summary>
        /// Passed to BeginDownloadUpdatesCallback when an update download starts.
        /// </summary>
        internal string LastReceivedUpdatesPartitionKey { get; set; }

        public GvpHandler GvpHandler => gvpHandler;

        /// <summary>
        /// Reloads this storage's saved data with the user-interface load type.
        /// </summary>
        public void Load()
        {
            FileDataMapper dataMapper = new FileDataMapper();
            dataMapper.Load(this, gvpHandler.GvpContentIdentifier, DataStorageLoadType.ForUserInterface);
        }

        /// <summary>
        /// Leaves the path alone when the file still exists; otherwise takes the current GVP path
        /// of the first simulator instance with the same content identifier. If none matches, the
        /// file name is unchanged.
        /// </summary>
        public void UpdateGvpHandlerPath()
        {
            if (Jaltavia.EditVoicepack.DomainModel.TroubleShoot.SystemAccess.FileExists(gvpHandler.FileName))
            {
                return;
            }
            foreach (var flightSimInfo in FlightSimInfo.GetFlightSimulatorInstances())
            {
                if (flightSimInfo.FlightSimulatorDefinition.GvpContentIdentifier == gvpHandler.GvpContentIdentifier)
                {
                    // Updated(false) runs before CurrentOriginalGvpFullPath is read.
                    flightSimInfo.Updated(false);
                    gvpHandler.FileName = flightSimInfo.CurrentOriginalGvpFullPath;
                    break;
                }
            }
        }

        /// <summary>
        /// Imports third-party packages, either listed in advance or found by scanning the selected
        /// simulator installations, and publishes them as modifications grouped by developer and
        /// product.
        /// </summary>
        private void LoadThirdPartyPackages(CreateDataStorageState createState)
        {
            CancelationRequester cancelRequester = createState.CancelationRequester ?? CancelationRequester.None;
            StringBuilder logText = new StringBuilder(1024 * 32);
            // Stack of the folder or package path being processed, pushed on entry and popped on
            // exit, so on failure it holds the path chain that was open at that moment.
            Stack<string> diagnosticsPaths = new Stack<string>();
            try
            {
                FileDataMapper dataMapper = new FileDataMapper();
                List<ModificationImportResult> importedModifications = new List<ModificationImportResult>();
                Dictionary<string, ThirdPartyDeveloper> thirdPartyDeveloperLookup = new Dictionary<string, ThirdPartyDeveloper>();
                Dictionary<Guid, Modification> modificationLookup = new Dictionary<Guid, Modification>();
                // Without a pre-discovered list, every selected simulator instance with this
                // storage's content identifier is scanned for package folders and zip files.
                if (createState.PreDiscoveredThirdPartyModificationPaths == null)
                {
                    createState.PreDiscoveredThirdPartyModificationPaths = new List<string>();
                    foreach (FlightSimInfo foundFlightSimInfo in FlightSimInfo.GetFlightSimulatorInstances())
                    {
                        // Pushed before the checks so that every exit path, skip or finish, pops
                        // exactly one entry.
                        diagnosticsPaths.Push(foundFlightSimInfo.FlightSimulatorFolder);
                        if (foundFlightSimInfo.IsSelected == false)
                        {
                            diagnosticsPaths.Pop();
                            continue;
                        }
                        if (foundFlightSimInfo.FlightSimulatorDefinition.GvpContentIdentifier != this.GvpContentIdentifier)
                        {
                            diagnosticsPaths.Pop();
                            continue;
                        }
                        foreach (string folderOrZipFilePath in foundFlightSimInfo.ThirdPartyModificationFiles(logText, diagnosticsPaths, cancelRequester))
                        {
                            diagnosticsPaths.Push(folderOrZipFilePath);
                            // Imports require a signature, and packages that do not state a
                            // content identifier are treated as FSX.
                            foreach (ModificationImportResult extractedModification in dataMapper.Import(this, folderOrZipFilePath, requiresSignature: true, inferredContentIdentifier: GvpContentIdentifier.Fsx))
                            {
                                // Keeps only modifications for this storage's content identifier,
                                // and for a repeated Id only the first one imported; each kept
                                // modification is marked included.
                                if (extractedModification.Modification.GvpContentIdentifier == this.GvpContentIdentifier
                                    && modificationLookup.ContainsKey(extractedModification.Modification.Id) == false)
                                {
                                    importedModifications.Add(extractedModification);
                                    modificationLookup.Add(extractedModification.Modification.Id, extractedModification.Modification);
                                    extractedModification.Modification.Inclusion = Inclusion.Include;
                                }
                            }
                            diagnosticsPaths.Pop();
                        }
                        diagnosticsPaths.Pop();
                    }
                }
                else
                {
                    foreach (string folderOrZipFilePath in createState.PreDiscoveredThirdPartyModificationPaths)
                    {
                        diagnosticsPaths.Push(folderOrZipFilePath);
                        foreach (ModificationImportResult extractedModification in dataMapper.Import(this, folderOrZipFilePath, requiresSignature: true, inferredContentIdentifier: GvpContentIdentifier.Fsx))
                        {
                            if (extractedModification.Modification.GvpContentIdentifier == this.GvpContentIdentifier
                                && modificationLookup.ContainsKey(extractedModification.Modification.Id) == false)
                            {
                                importedModifications.Add(extractedModification);
                                modificationLookup.Add(extractedModification.Modification.Id, extractedModification.Modification);
                                extractedModification.Modification.Inclusion = Inclusion.Include;
                            }
                        }
                        diagnosticsPaths.Pop();
                    }
                }
                // Newest first by timestamp, so for developer and product details the newest
                // package that supplies a value wins.
                importedModifications.Sort((a, b) => b.Modification.Timestamp.CompareTo(a.Modification.Timestamp));
                // Batches of 500 keep each synchronous call to the synchronization context
                // bounded, and each batch finishes before the next is requested.
                foreach (var batch in Batch(importedModifications, 500))
                {
                    // Send blocks until the batch has been applied on the context; with the
                    // default context it runs on the calling worker.
                    SynchronizationContext.Send((state) =>
                    {
                        foreach (ModificationImportResult item in batch)
                        {
                            this.orderedThirdPartyModifications.Add(item.Modification);
                            // Developers are matched case-insensitively: names that differ only in
                            // case share one entry, named after its first spelling.
                            string key = item.DeveloperName.ToLowerInvariant();
                            ThirdPartyDeveloper thirdPartyDeveloper;
                            if (thirdPartyDeveloperLookup.TryGetValue(key, out thirdPartyDeveloper) == false)
                            {
                                thirdPartyDeveloper = new ThirdPartyDeveloper(item.DeveloperName);
                                thirdPartyDeveloperLookup.Add(key, thirdPartyDeveloper);
                            }
                            // Website, logo and description are filled only while empty, so the
                            // first non-empty value seen is kept.
                            if (string.IsNullOrEmpty(thirdPartyDeveloper.Website))
                            {
                                thirdPartyDeveloper.Website = item.DeveloperWebsite;
                            }
                            if (string.IsNullOrEmpty(thirdPartyDeveloper.LogoXaml))
                            {
                                thirdPartyDeveloper.LogoXaml = item.DeveloperLogoXaml;
                            }
                            if (string.IsNullOrEmpty(thirdPartyDeveloper.Description))
                            {
                                thirdPartyDeveloper.Description = item.DeveloperDescription;
                            }
                            ThirdPartyProduct thirdPartyProduct = null;
                            // Products of a developer are matched by lowercased name with a linear
                            // scan.
                            string lowerName = item.ProductName.ToLowerInvariant();
                            foreach (ThirdPartyProduct p in thirdPartyDeveloper.Products)
                            {
                                if (p.Name.ToLowerInvariant() == lowerName)
                                {
                                    thirdPartyProduct = p;
                                    break;
                                }
                            }
                            // A modification already listed under the product is not added again,
                            // and then the product details are left unchanged.
                            bool alreadyHasModification = false;
                            if (thirdPartyProduct == null)
                            {
                                thirdPartyProduct = new ThirdPartyProduct(item.ProductName);
                                thirdPartyDeveloper.Products.Add(thirdPartyProduct);
                            }
                            else
                            {
                                foreach (var m in thirdPartyProduct.Modifications)
                                {
                                    if (m.Id == item.Modification.Id)
                                    {
                                        alreadyHasModification = true;
                                    }
                                }
                            }
                            if (alreadyHasModification == false)
                            {
                                if (string.IsNullOrEmpty(thirdPartyProduct.Website))
                                {
                                    thirdPartyProduct.Website = item.ProductWebsite;
                                }
                                if (string.IsNullOrEmpty(thirdPartyProduct.LogoXaml))
                                {
                                    thirdPartyProduct.LogoXaml = item.ProductLogoXaml;
                                }
                                if (string.IsNullOrEmpty(thirdPartyProduct.Description))
                                {
                                    thirdPartyProduct.Description = item.ProductDescription;
                                }
                                thirdPartyProduct.Modifications.Add(item.Modification);
                            }
                        }
                    }, null);
                }

                // Sorted with string.CompareTo, which uses the current culture.
                List<ThirdPartyDeveloper> developers = new List<ThirdPartyDeveloper>(thirdPartyDeveloperLookup.Values);
                developers.Sort((a, b) => a.Name.CompareTo(b.Name));
                // Published on the context as a read-only list, followed by a change notification
                // for ThirdPartyDevelopers.
                SynchronizationContext.Send(list =>
                {
                    IList<ThirdPartyDeveloper> readonlyList = (IList<ThirdPartyDeveloper>)list;
                    this.ThirdPartyDevelopers = readonlyList;
                    RaisePropertyChanged(nameof(ThirdPartyDevelopers));
                }, developers.AsReadOnly());
            }
            catch (Exception ex)
            {
                // Any exception is wrapped with the scan log and the open path stack; in
                // CreateDataStorages it is then not treated as an OperationCanceledException.
                throw new ScanFlightSimulatorInstallationException(
                    "Error loading third party modifications.",
                    logText.ToString(),
                    diagnosticsPaths,
                    ex);
            }
        }

        /// <summary>
        /// Yields one reused list, which is cleared once the consumer asks for the next batch, so
        /// each batch must be used before moving on and not stored.
        /// </summary>
        private IEnumerable<IEnumerable<T>> Batch<T>(IEnumerable<T> items, Int32 batchSize)
        {
            List<T> buffer = new List<T>(batchSize);

            foreach (T item in items)
            {
                buffer.Add(item);

                if (buffer.Count == batchSize)
                {
                    // Example: 1,201 items give batches of 500, 500 and a final 201.
                    yield return buffer;
                    buffer.Clear();
                }
            }

            if (buffer.Count > 0)
            {
                yield return buffer;
            }
        }

        public override bool IsIncluded
        {
            get
            {
                return true;
            }
        }

        internal EventedList<Modification> AllModifications { get; }

        /// <summary>
        /// Same as GetAppliedModifications(false).
        /// </summary>
        [Obsolete]
        internal IList<Modification> AppliedModifications
        {
            get
            {
                return GetAppliedModifications(false);
            }
        }

        /// <summary>
        /// Collects the modifications that take effect: unless isApiOnly, those included through
        /// the group tree first, then third-party modifications whose key no earlier entry claimed.
        /// </summary>
        internal IList<Modification> GetAppliedModifications(bool isApiOnly)
        {
            List<Modification> list = new List<Modification>();
            if (isApiOnly == false)
            {
                GetAppliedModifications(this, list, include: true);
            }
            // Keys of tree modifications block third-party modifications with the same key, so a
            // user's choice in the tree beats a package.
            Dictionary<string, bool> thirdPartyIncludeList = new Dictionary<string, bool>();
            foreach (Modification include in list)
            {
                string key = GetThirdPartyIncludeKey(include);
                if (thirdPartyIncludeList.ContainsKey(key) == false)
                {
                    thirdPartyIncludeList.Add(key, false);
                }
            }
            // Among third-party modifications, the first one per key in collection order is taken;
            // with isApiOnly only these are returned.
            foreach (Modification thirdPartyModification in orderedThirdPartyModifications)
            {
                string key = GetThirdPartyIncludeKey(thirdPartyModification);
                if (thirdPartyIncludeList.ContainsKey(key) == false)
                {
                    thirdPartyIncludeList.Add(key, false);
                    list.Add(thirdPartyModification);
                }
            }
            return list;
        }

        /// <summary>
        /// Builds evaluation copies of all modifications plus stock entries for demo sounds, so
        /// every variation of every demo sound identifier is represented.
        /// </summary>
        internal IEnumerable<Modification> GetAllModificationsAdjustedForEvaluation(Group evalGroup)
        {
            List<Modification> allModifications = new List<Modification>(this.AllModifications);
            List<Modification> result = new List<Modification>();
            Dictionary<string, bool> flagForcedVariations = new Dictionary<string, bool>();
            foreach (Modification modification in allModifications)
            {
                // Records each demo sound variation that a modification forces, keyed as
                // identifier, colon, variation number.
                if (modification.ForceVariation && Modification.IsDemoSoundIdentifier(modification.Identifier))
                {
                    flagForcedVariations[modification.Identifier + ":" + modification.Variation.ToString(CultureInfo.InvariantCulture)] = true;
                }
            }
            foreach (GvpIdentifier demoSoundIdentifier in this.gvpHandler.Identifiers)
            {
                if (Modification.IsDemoSoundIdentifier(demoSoundIdentifier.Text) == false)
                {
                    continue;
                }
                // Example: a demo identifier with Count 3 and a forced modification for variation
                // 1 gets stock modifications for variations 0 and 2.
                for (int i = 0; i < demoSoundIdentifier.Count; i++)
                {
                    if (flagForcedVariations.ContainsKey(demoSoundIdentifier.Text + ":" + i.ToString(CultureInfo.InvariantCulture)) == false)
                    {
                        var stockModification = new Modification(demoSoundIdentifier, i, this, gvpHandler.GvpContentIdentifier);
                        stockModification.Inclusion = Inclusion.Include;
                        allModifications.Add(stockModification);
                    }
                }
            }
            foreach (Modification modification in allModifications)
            {
                // Every entry, stock ones included, is converted for the given evaluation group.
                result.Add(modification.AsEvaluation(evalGroup));
            }
            return result;
        }

        /// <summary>
        /// Forced-variation modifications get the variation appended after a NUL separator, so they
        /// only clash with the same identifier and variation, while unforced ones clash on
        /// identifier alone.
        /// </summary>
        private string GetThirdPartyIncludeKey(Modification modification)
        {
            return modification.FullIdentifier + (modification.ForceVariation ? "\0" + modification.Variation.ToString() : "");
        }

        /// <summary>
        /// Walks the group tree, carrying the inherited inclusion flag: an explicit Include or
        /// Exclude on a group or modification overrides it, any other value keeps the inherited
        /// one.
        /// </summary>
        private void GetAppliedModifications(Group group, List<Modification> result, bool include)
        {
            if (group.Inclusion == Inclusion.Include)
            {
                include = true;
            }
            if (group.Inclusion == Inclusion.Exclude)
            {
                include = false;
            }
            // Child groups are added before this group's own modifications, so deeper entries come
            // first in the result.
            foreach (Group innerGroup in group.Groups)
            {
                GetAppliedModifications(innerGroup, result, include);
            }
            foreach (Modification modification in group.Modifications)
            {
                bool isIncluded = include;
                if (modification.Inclusion == Inclusion.Include)
                {
                    isIncluded = true;
                }
                if (modification.Inclusion == Inclusion.Exclude)
                {
                    isIncluded = false;
                }
                // Contains keeps each modification once even if it is reached twice; the check is
                // linear per add.
                if (isIncluded == true
                    && result.Contains(modification) == false)
                {
                    result.Add(modification);
                }
            }
        }

        public override DataStorage Storage
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Target of the Send calls in LoadThirdPartyPackages; a new base SynchronizationContext
        /// runs the delegate on the calling thread, so it must be set to the UI context to marshal
        /// the updates there.
        /// </summary>
        internal static SynchronizationContext SynchronizationContext { get; set; } = new SynchronizationContext();

        /// <summary>
        /// Derived from the special phraseology groups; ICAO is checked first, so it wins if both
        /// are included, and BuildIn means neither is.
        /// </summary>
        public AtcPhraseologyVariant AtcPhraseology
        {
            get
            {
                if (GetSpecialGroup(SpecialGroupType.IcaoPhraseology).IsIncluded)
                {
                    return AtcPhraseologyVariant.Icao;
                }
                if (GetSpecialGroup(SpecialGroupType.FaaPhraseology).IsIncluded)
                {
                    return AtcPhraseologyVariant.Faa;
                }
                return AtcPhraseologyVariant.BuildIn;
            }
            set
            {
                // Acts only on a change; setting ICAO or FAA only includes that group and relies
                // on PhraseologyGroupPropertyChangedHandler to exclude the other one.
                if (value != AtcPhraseology)
                {
                    switch (value)
                    {
                        case AtcPhraseologyVariant.BuildIn:
                            GetSpecialGroup(SpecialGroupType.IcaoPhraseology).Inclusion = Inclusion.Exclude;
                            GetSpecialGroup(SpecialGroupType.FaaPhraseology).Inclusion = Inclusion.Exclude;
                            break;
                        case AtcPhraseologyVariant.Icao:
                            GetSpecialGroup(SpecialGroupType.IcaoPhraseology).Inclusion = Inclusion.Include;
                            break;
                        case AtcPhraseologyVariant.Faa:
                            GetSpecialGroup(SpecialGroupType.FaaPhraseology).Inclusion = Inclusion.Include;
                            break;
                    }
                }
            }
        }

        public bool SuppressUndoBuffer
        {
            get
            {
                return this.suppressUndoBuffer;
            }
            set
            {
                // Notifies only on an actual change, so the handler's set-and-clear yields two
                // notifications.
                if (value != this.suppressUndoBuffer)
                {
                    this.suppressUndoBuffer = value;
                    RaisePropertyChanged(nameof(SuppressUndoBuffer));
                }
            }
        }

        /// <summary>
        /// Registers a special group; phraseology groups also get the handler that keeps FAA and
        /// ICAO exclusive and forwards AtcPhraseology changes.
        /// </summary>
        internal void SetSpecialGroup(SpecialGroupType specialGroupType, Group group)
        {
            specialGroups.Add(specialGroupType, group);

            switch (specialGroupType)
            {
                case SpecialGroupType.FaaPhraseology:
                case SpecialGroupType.IcaoPhraseology:
                    group.PropertyChanged += new PropertyChangedEventHandler(this.PhraseologyGroupPropertyChangedHandler);
                    break;
            }
        }

        public Group GetSpecialGroup(SpecialGroupType specialGroupType)
        {
            return specialGroups[specialGroupType];
        }

        /// <summary>
        /// Reverse lookup by scanning the registered groups; null when the group is not special.
        /// </summary>
        public SpecialGroupType? GetSpecialGroupType(Group group)
        {
            foreach (var item in specialGroups)
            {
                if (item.Value == group)
                    return item.Key;
            }
            return null;
        }

        public override GvpContentIdentifier GvpContentIdentifier => gvpHandler.GvpContentIdentifier;

        /// <summary>
        /// Runs when an FAA or ICAO phraseology group changes.
        /// </summary>
        private void PhraseologyGroupPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            var group = (Group)sender;
            if (e.PropertyName == nameof(Inclusion))
            {
                // The sender is treated as ICAO unless it equals the FAA group, so the opposite is
                // FAA for any other sender.
                var oppositeType = group.Equals(GetSpecialGroup(SpecialGroupType.FaaPhraseology))
                    ? SpecialGroupType.IcaoPhraseology : SpecialGroupType.FaaPhraseology;
                var opposite = GetSpecialGroup(oppositeType);
                // Applies when neither group is excluded. Excluding the opposite fires this
                // handler again for it, but the opposite is then excluded, so nothing more
                // cascades.
                if (opposite.Inclusion != Inclusion.Exclude && group.Inclusion != Inclusion.Exclude)
                {
                    // Exclude the opposite one.
                    try
                    {
                        // SuppressUndoBuffer is true while the automatic exclusion runs and
                        // cleared even if it throws.
                        this.SuppressUndoBuffer = true;
                        opposite.Inclusion = Inclusion.Exclude;
                    }
                    finally
                    {
                        this.SuppressUndoBuffer = false;
                    }
                }
                var itemType = group.Equals(GetSpecialGroup(SpecialGroupType.FaaPhraseology))
                    ? SpecialGroupType.FaaPhraseology : SpecialGroupType.IcaoPhraseology;

                var values = Enum.GetValues(typeof(GvpContentIdentifier));
                foreach (var val in values)
                {
                    GetSpecialGroup(itemType).Inclusion = group.Inclusion;
                }
            }
            else if (e.PropertyName == nameof(IsIncluded))
            {
                // AtcPhraseology is derived from the groups' IsIncluded, so it is re-announced
                // whenever either one changes.
                RaisePropertyChanged(nameof(AtcPhraseology));
            }
        }
    }
}
