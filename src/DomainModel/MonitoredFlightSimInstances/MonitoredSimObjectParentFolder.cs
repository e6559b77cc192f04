/*
 * Watches one SimObjects parent folder tree for aircraft.cfg files and keeps a UI-bound list of
 * MonitoredAircraftCfgFile objects for it. Watcher events and the initial directory scan push full
 * paths onto a locked queue and signal the shared resync handle. The monitor thread later calls
 * ProcessUpdatedAircraftCfgFiles, which drains the queue, rereads each file and applies additions,
 * removals and updates through the synchronization context. Owners records which simulators use
 * the folder and is reconciled by simulator folder path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances
{
    public class MonitoredSimObjectParentFolder : IDisposable
    {
        /// <summary>
        /// Limits reading to GENERAL and FLTSIM.n sections, matched against upper-cased names since
        /// the read passes true for upper-casing.
        /// </summary>
        static readonly Regex CategoryNameInclusionRegex = new Regex( @"^((GENERAL)|(FLTSIM\.\d+))$", RegexOptions.Compiled );

        readonly SynchronizationContext synchronizationContext;
        readonly EventWaitHandle requestResyncWaitHandle;
        readonly FileSystemWatcherProxy fileSystemWatcher;
        readonly Queue<String> changedFiles = new Queue<String>();
        /// <summary>
        /// Path-to-object index touched only during a drain; keys compare ordinally, so two
        /// spellings of a path differing in case count as separate files.
        /// </summary>
        readonly Dictionary< String, MonitoredAircraftCfgFile > aircraftCfgLookup = new Dictionary<string,MonitoredAircraftCfgFile>();


        internal MonitoredSimObjectParentFolder( String path, GvpContentIdentifier gvpContentIdentifier,
            SynchronizationContext synchronizationContext, EventWaitHandle requestResyncWaitHandle )
        {
            this.Key = new StringAndGvpContentIdentifierKey( path, gvpContentIdentifier );
            this.GvpContentIdentifier = gvpContentIdentifier;
            this.synchronizationContext = synchronizationContext;
            this.requestResyncWaitHandle = requestResyncWaitHandle;

            this.Path = path;
            this.AircraftCfgFiles = new EventedList<MonitoredAircraftCfgFile>();
            this.Owners = new EventedList<FlightSimInfo>();

            // A missing directory leaves the watcher null and the queue empty: the folder stays
            // listed with no files and never signals, and Dispose tolerates the null watcher.
            if ( !SystemAccess.DirectoryExists( this.Path ) )
            {
                return;
            }

            this.fileSystemWatcher = SystemAccess.CreateFileSystemWatcher( path, "aircraft.cfg" );

            fileSystemWatcher.IncludeSubdirectories = true;
            fileSystemWatcher.Created += FileSystemWatcherEvent;
            fileSystemWatcher.Deleted += FileSystemWatcherEvent;
            fileSystemWatcher.Changed += FileSystemWatcherEvent;
            this.fileSystemWatcher.EnableRaisingEvents = true;

            // Under the lock, as the watcher may already be queuing.
            lock ( changedFiles )
            {
                foreach ( var file in SystemAccess.GetFiles( this.Path, "aircraft.cfg", SearchOption.AllDirectories ) )
                {
                    this.changedFiles.Enqueue( file );
                }
            }
        }


        public StringAndGvpContentIdentifierKey Key
        {
            get;
        }

        public String Path
        {
            get;
        }

        public GvpContentIdentifier GvpContentIdentifier
        {
            get;
        }

        public EventedList<MonitoredAircraftCfgFile> AircraftCfgFiles
        {
            get;
        }

        public EventedList<FlightSimInfo> Owners
        {
            get;
        }


        public void Dispose()
        {
            this.fileSystemWatcher?.Dispose();
        }


        /// <summary>
        /// Owners are matched by FlightSimulatorFolder rather than by object, so a rescan producing
        /// new FlightSimInfo objects for the same folders changes nothing. Each Send is
        /// synchronous, so a folder listed twice in fsInfo is added once: the second check already
        /// sees the first.
        /// </summary>
        internal void UpdateOwners( List<FlightSimInfo> fsInfo )
        {
            for ( var i = Owners.Count - 1; i >= 0; i-- )
            {
                var shouldRemove = true;

                foreach ( var scanned in fsInfo )
                {
                    if ( scanned.FlightSimulatorFolder == Owners[ i ].FlightSimulatorFolder )
                    {
                        shouldRemove = false;
                        break;
                    }
                }

                if ( shouldRemove )
                {
                    synchronizationContext.Send( delegate( Object index )
                        {
                            Owners.RemoveAt( (Int32)index );
                        },
                        i );
                }
            }

            foreach ( var scanned in fsInfo )
            {
                var shouldAdd = true;

                foreach ( var existing in Owners )
                {
                    if ( existing.FlightSimulatorFolder == scanned.FlightSimulatorFolder )
                    {
                        shouldAdd = false;
                        break;
                    }
                }

                if ( shouldAdd )
                {
                    synchronizationContext.Send( delegate( Object owner )
                        {
                            Owners.Add( (FlightSimInfo)owner );
                        },
                        scanned );
                }
            }
        }


        /// <summary>
        /// The lock is held only to take one path, so watcher callbacks are not held up by file
        /// reads. A path queued twice, such as by the initial scan and a Changed event, is reread
        /// each time. A read exception propagates to the caller and leaves later paths queued for
        /// the next drain.
        /// </summary>
        internal void ProcessUpdatedAircraftCfgFiles()
        {
            while ( true )
            {
                String iniFile;

                lock ( changedFiles )
                {
                    if ( changedFiles.Count == 0 )
                    {
                        break;
                    }

                    iniFile = changedFiles.Dequeue();
                }

                MonitoredAircraftCfgFile existing;
                aircraftCfgLookup.TryGetValue( iniFile, out existing );


                // A deleted file drops its object from the list and the index; a missing path that
                // was never loaded is ignored.
                if ( !SystemAccess.FileExists( iniFile ) )
                {
                    if ( existing != null )
                    {
                        synchronizationContext.Send(
                            delegate( Object data )
                            {
                                AircraftCfgFiles.Remove( existing );
                            },
                            null
                            );

                        aircraftCfgLookup.Remove( iniFile );
                    }

                    continue;
                }


                var iniContent = SystemAccess.ReadIniFileContent( iniFile, true, CategoryNameInclusionRegex );

                // A new object is filled on this thread before anything can see it; an existing
                // one is updated on the UI context because it is already bound.
                if ( existing == null )
                {
                    existing = new MonitoredAircraftCfgFile( iniFile, this.GvpContentIdentifier );
                    existing.Update( iniContent );

                    aircraftCfgLookup[ iniFile ] = existing;

                    synchronizationContext.Send( delegate( Object data )
                        {
                            AircraftCfgFiles.Add( existing );
                        },
                        null );
                }
                else
                {
                    synchronizationContext.Send( delegate( Object data )
                        {
                            existing.Update( iniContent );
                        },
                        null );
                }
            }
        }


        /// <summary>
        /// Runs on the watcher's thread; the shared handle wakes the monitor thread, whose next
        /// pass drains every folder's queue.
        /// </summary>
        void FileSystemWatcherEvent( Object sender, FileSystemEventArgs fileSystemEventArgs )
        {
            lock ( changedFiles )
            {
                changedFiles.Enqueue( fileSystemEventArgs.FullPath );
            }

            this.requestResyncWaitHandle.Set();
        }
    }
}
