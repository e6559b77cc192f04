/*
 * Keeps a UI-bound list of watched SimObjects parent folders in step with the installed flight
 * simulators, through one lazily created shared instance. A scan runs on construction and whenever
 * the simulator instance list changes; it maps each parent folder plus content identifier to the
 * simulators that use it, publishes that map and any error under a lock, and signals an auto-reset
 * event. A background thread wakes on that event and removes folders missing from the map. It then
 * adds or updates the rest and has each folder reread its queued aircraft.cfg files, sending every
 * list and property change to DataStorage.SynchronizationContext. Folder watchers signal the same
 * event, so file changes and rescans share one processing loop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jaltavia.EditVoicepack.DataModel;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Threading;
using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances
{
    public class FlightSimMonitor : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised at the end of every scan, failed or not, with the messages the scan collected;
        /// being static, it is not tied to the instance.
        /// </summary>
        public static event EventHandler<FlightSimMonitorResyncLogEventArgs> ResyncLogAvailable;

        static readonly object staticLockObject = new object();
        /// <summary>
        /// Guards the published scan result, the map, its error and the end of the resyncing flag,
        /// so the monitor thread reads map and error as a matching pair.
        /// </summary>
        readonly object lockObject = new object();

        static FlightSimMonitor instance;

        /// <summary>
        /// Keyed by folder path plus content identifier, so one folder used under two identifiers
        /// gives two entries; each value lists owning simulators without duplicates. Each scan
        /// replaces the whole dictionary.
        /// </summary>
        Dictionary<StringAndGvpContentIdentifierKey, List<FlightSimInfo>> parentPathsWithOwner = new Dictionary<StringAndGvpContentIdentifierKey, List<FlightSimInfo>>();
        Exception resyncFlightSimInstancesError;
        RequiredGvpIdentifierMonitor requiredGvpIdentifierMonitor;
        /// <summary>
        /// Auto-reset, so several Set calls before the monitor thread waits collapse into one pass;
        /// set by scans, by folder watcher events and by the retry after a failed pass.
        /// </summary>
        readonly AutoResetEvent resyncIniFilesRequested = new AutoResetEvent( false );
        Exception error;
        /// <summary>
        /// Read without the lock by the monitor thread, so it does not report loading finished
        /// while a scan that will still signal is running.
        /// </summary>
        volatile Boolean isResyncingFlightSimInstances;
        Boolean isLoadingAircraftCfgFiles = true;

        /// <summary>
        /// The first scan runs on the calling thread before the monitor thread starts, so the
        /// thread's first wait finds the event already set; later scans run on whatever thread
        /// raises ListChanged.
        /// </summary>
        FlightSimMonitor()
        {
            FlightSimInfo.GetFlightSimulatorInstances().ListChanged += delegate
            {
                ResyncFlightSimInstances();
            };

            ResyncFlightSimInstances();

            var thread = new Thread( MonitorSimObjectsThread );
            thread.Priority = ThreadPriority.BelowNormal;
            thread.Name = "SimObjectsMonitor";
            thread.IsBackground = true;
            thread.Start();
        }

        public static FlightSimMonitor Instance
        {
            get
            {
                lock ( staticLockObject )
                {
                    if ( instance == null )
                    {
                        instance = new FlightSimMonitor();
                    }

                    return instance;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public EventedList< MonitoredSimObjectParentFolder > SimObjectParentFolders
        {
            get;
        } = new EventedList< MonitoredSimObjectParentFolder >();

        public RequiredGvpIdentifierMonitor RequiredGvpIdentifiers
        {
            get
            {
                if ( requiredGvpIdentifierMonitor == null )
                {
                    requiredGvpIdentifierMonitor = new RequiredGvpIdentifierMonitor();
                }

                return requiredGvpIdentifierMonitor;
            }
        }

        /// <summary>
        /// Set through the UI context by the monitor thread: the scan error or null after a pass,
        /// or the pass's own exception after a failure.
        /// </summary>
        public Exception Error
        {
            get
            {
                return error;
            }
            private set
            {
                if ( error != value )
                {
                    error = value;
                    RaisePropertyChanged( "Error" );
                }
            }
        }

        public Boolean IsLoadingAircraftCfgFiles
        {
            get
            {
                return isLoadingAircraftCfgFiles;
            }
            set
            {
                if ( isLoadingAircraftCfgFiles != value )
                {
                    isLoadingAircraftCfgFiles = value;
                    RaisePropertyChanged( "IsLoadingAircraftCfgFiles" );
                }
            }
        }


        /// <summary>
        /// Builds into a local dictionary so the published map is never half-filled. For example,
        /// if simulators A and B both list folder F under one content identifier, F gets owners [A,
        /// B], and F listed twice for A still leaves A once. On failure the wrapped exception is
        /// published with whatever partial map was built.
        /// </summary>
        void ResyncFlightSimInstances()
        {
            var messages = new StringBuilder();
            var processingFolders = new Stack< String >();

            var parentPathsWithOwnerWorkingCopy = new Dictionary<StringAndGvpContentIdentifierKey, List<FlightSimInfo>>();
            Exception error = null;
            isResyncingFlightSimInstances = true;

            try
            {
                try
                {
                    // A copy is enumerated, so a change to the live list cannot break this loop;
                    // that change raises ListChanged and starts another scan.
                    foreach ( var fsInfo in new List < FlightSimInfo >( FlightSimInfo.GetFlightSimulatorInstances() ) )
                    {
                        foreach ( var folder in fsInfo.SimObjectParentFoldersIncludingAddOnXmlBased( messages, processingFolders, CancelationRequester.None ) )
                        {
                            var key = new StringAndGvpContentIdentifierKey( folder, fsInfo.FlightSimulatorDefinition.GvpContentIdentifier );

                            List<FlightSimInfo> owners;

                            if ( !parentPathsWithOwnerWorkingCopy.TryGetValue( key, out owners ) )
                            {
                                owners = new List<FlightSimInfo>();
                                parentPathsWithOwnerWorkingCopy[ key ] = owners;
                            }

                            if ( !owners.Contains( fsInfo ) )
                            {
                                owners.Add( fsInfo );
                            }
                        }
                    }

                }
                catch ( Exception ex )
                {
                    var folderPaths = new List<string>();

                    folderPaths.AddRange( processingFolders );

                    throw new ScanFlightSimulatorInstallationException( "Error scanning flight simulator folders.", messages.ToString(), folderPaths, ex );
                }
            }
            catch ( Exception ex )
            {
                error = ex;
            }

            // Error, map and flag are published together so the monitor thread never sees a new
            // map with an old error. Only the monitor thread changes the folder list and its
            // watchers, from the published map.
            lock ( lockObject )
            {
                resyncFlightSimInstancesError = error;
                this.parentPathsWithOwner = parentPathsWithOwnerWorkingCopy;
                isResyncingFlightSimInstances = false;
            }


            // Signalled only after publishing, so the pass it wakes reads this map.
            resyncIniFilesRequested.Set();

            ResyncLogAvailable?.Invoke( this, new FlightSimMonitorResyncLogEventArgs( messages.ToString() ) );
        }


        /// <summary>
        /// If no signal arrives within 100 ms and no scan is running, loading is reported finished
        /// and the thread blocks until the next signal. A signal inside that window is handled at
        /// once, so loading stays true across a burst of changes. Each pass removes before adding,
        /// then publishes the error, which is null after a clean pass.
        /// </summary>
        void MonitorSimObjectsThread()
        {
            // Sets Error on the UI context, after a pass and after a failed one.
            SendOrPostCallback setError = delegate( Object o )
            {
                this.Error = (Exception)o;
            };

            while ( true )
            {
                try
                {
                    if ( !resyncIniFilesRequested.WaitOne( 100 ) )
                    {
                        // Not under lockObject: a resync on the UI context waits for that lock,
                        // while Send waits for the UI context.
                        if ( !isResyncingFlightSimInstances )
                        {
                            DataStorage.SynchronizationContext.Send(
                                delegate
                                {
                                    this.IsLoadingAircraftCfgFiles = false;
                                },
                                null
                                );
                        }

                        resyncIniFilesRequested.WaitOne();
                    }

                    DataStorage.SynchronizationContext.Send(
                        delegate
                        {
                            this.IsLoadingAircraftCfgFiles = true;
                        },
                        null
                        );

                    Dictionary< StringAndGvpContentIdentifierKey, List< FlightSimInfo > > parentPathsWithOwnerWorkingCopy;
                    Exception error;

                    lock ( lockObject )
                    {
                        error = resyncFlightSimInstancesError;
                        parentPathsWithOwnerWorkingCopy = parentPathsWithOwner;
                    }

                    // The snapshot is the published dictionary itself, so clearing it empties
                    // parentPathsWithOwner too; every folder is removed and disposed, and later
                    // passes see none until a scan publishes a new map.
                    if ( error != null )
                    {
                        parentPathsWithOwnerWorkingCopy.Clear();
                    }

                    RemoveSimObjectParentFolders( parentPathsWithOwnerWorkingCopy );
                    AddOrUpdateSimObjectParentFolders( parentPathsWithOwnerWorkingCopy );

                    DataStorage.SynchronizationContext.Send( setError, error );
                }
                catch ( Exception ex )
                {
                    // Sleeping and then setting the event retries the pass about two seconds
                    // later, and the set event makes the next wait return at once without
                    // reporting loading finished.
                    Telemetry.TrackException( ex );

                    // Shown until a pass succeeds. The scan's error and map are left as they are,
                    // so the retry applies them again instead of dropping every folder.
                    DataStorage.SynchronizationContext.Send( setError, ex );

                    Thread.Sleep( 2000 );
                    resyncIniFilesRequested.Set();
                }
            }
        }

        /// <summary>
        /// Each published key is looked up linearly by Key. A new folder gets its owners while
        /// still private to this thread and is added on the UI context. Then, like an existing
        /// folder, it drains its queued aircraft.cfg paths; for a new folder those are every file
        /// found at construction.
        /// </summary>
        void AddOrUpdateSimObjectParentFolders( Dictionary<StringAndGvpContentIdentifierKey, List< FlightSimInfo >> parentPathsWithOwnerWorkingCopy )
        {
            foreach ( var pair in parentPathsWithOwnerWorkingCopy )
            {
                MonitoredSimObjectParentFolder foundWatcher = null;

                foreach ( var fileSystemWatcher in SimObjectParentFolders )
                {
                    if ( fileSystemWatcher.Key.Equals( pair.Key ) )
                    {
                        foundWatcher = fileSystemWatcher;
                        break;
                    }
                }

                if ( foundWatcher == null )
                {
                    foundWatcher = new MonitoredSimObjectParentFolder( pair.Key.StringIdentifier, pair.Key.GvpContentIdentifier, DataStorage.SynchronizationContext, resyncIniFilesRequested );
                    foundWatcher.Owners.AddRange( pair.Value );

                    // Added on the UI context, as folders are removed.
                    DataStorage.SynchronizationContext.Send(
                        delegate( object folder )
                        {
                            SimObjectParentFolders.Add( (MonitoredSimObjectParentFolder)folder );
                        },
                        foundWatcher
                    );
                }
                else
                {
                    foundWatcher.UpdateOwners( pair.Value );
                }

                foundWatcher.ProcessUpdatedAircraftCfgFiles();
            }
        }

        /// <summary>
        /// Walking backwards keeps the indices still to be visited valid after RemoveAt; each
        /// folder leaves the list on the UI context before its watcher is disposed.
        /// </summary>
        void RemoveSimObjectParentFolders( Dictionary<StringAndGvpContentIdentifierKey, List< FlightSimInfo >> parentPathsWithOwnerWorkingCopy )
        {
            for ( var i = SimObjectParentFolders.Count - 1; i >= 0; i-- )
            {
                if ( !parentPathsWithOwnerWorkingCopy.ContainsKey( SimObjectParentFolders[ i ].Key ) )
                {
                    var simObjectParentFolder = SimObjectParentFolders[ i ];

                    DataStorage.SynchronizationContext.Send(
                        delegate( object index )
                        {
                            SimObjectParentFolders.RemoveAt( (Int32)index );
                        },
                        i
                    );

                    simObjectParentFolder.Dispose();
                }
            }
        }


        /// <summary>
        /// Copying the handler to a local keeps an unsubscribe between the check and the call from
        /// leaving a null delegate.
        /// </summary>
        void RaisePropertyChanged( String propertyName )
        {
            var ev = PropertyChanged;

            if ( ev != null )
            {
                ev( this, new PropertyChangedEventArgs( propertyName ) );
            }
        }
    }
}
