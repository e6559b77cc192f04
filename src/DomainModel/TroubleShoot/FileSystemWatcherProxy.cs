/*
 * Wraps a FileSystemWatcher and re-raises its Changed, Created and Deleted events from this proxy,
 * after passing each event's directory through SystemAccess.AdjustFilePathBack. The constructor
 * hooks the relay methods to the watcher, and Dispose unhooks them before disposing it.
 * EnableRaisingEvents and IncludeSubdirectories pass straight through to the watcher.
 */
using System;
using System.IO;

namespace Jaltavia.EditVoicepack.DomainModel.TroubleShoot
{
    public sealed class FileSystemWatcherProxy : IDisposable
    {
        public FileSystemWatcher watcher;

        /// <summary>
        /// Plain delegate fields rather than events; each relay invokes them with the proxy as
        /// sender, and a field left null means that event is dropped.
        /// </summary>
        public FileSystemEventHandler Changed;
        public FileSystemEventHandler Deleted;
        public FileSystemEventHandler Created;

        public FileSystemWatcherProxy(string path, string filter)
        {
            // FileSystemWatcher starts with EnableRaisingEvents false, so nothing is relayed until
            // a caller sets it to true.
            this.watcher = new FileSystemWatcher(path, filter);
            this.watcher.Changed += RelayChanged;
            this.watcher.Deleted += RelayDeleted;
            this.watcher.Created += RelayCreated;
        }



        public bool EnableRaisingEvents
        {
            get { return watcher.EnableRaisingEvents; }
            set { watcher.EnableRaisingEvents = value; }
        }

        public bool IncludeSubdirectories
        {
            get { return watcher.IncludeSubdirectories; }
            set { watcher.IncludeSubdirectories = value; }
        }

        /// <summary>
        /// The relays are detached before the watcher is disposed, so the watcher keeps no
        /// reference to this proxy afterwards.
        /// </summary>
        public void Dispose()
        {
            this.watcher.Changed -= RelayChanged;
            this.watcher.Deleted -= RelayDeleted;
            this.watcher.Created -= RelayCreated;
            this.watcher.Dispose();
        }

        private void RelayChanged(object sender, FileSystemEventArgs e)
        {
            // Only the directory is mapped back. e.Name also holds the subfolders below the
            // watched folder, which the directory already has, so only its file name is kept;
            // the new args rebuild FullPath from both.
            string directoryPathAdjustedBack = SystemAccess.AdjustFilePathBack(Path.GetDirectoryName(e.FullPath));
            this.Changed?.Invoke(this, new FileSystemEventArgs(e.ChangeType, directoryPathAdjustedBack, Path.GetFileName(e.Name)));
        }

        private void RelayCreated(object sender, FileSystemEventArgs e)
        {
            string directoryPathAdjustedBack = SystemAccess.AdjustFilePathBack(Path.GetDirectoryName(e.FullPath));
            this.Created?.Invoke(this, new FileSystemEventArgs(e.ChangeType, directoryPathAdjustedBack, Path.GetFileName(e.Name)));
        }

        private void RelayDeleted(object sender, FileSystemEventArgs e)
        {
            string directoryPathAdjustedBack = SystemAccess.AdjustFilePathBack(Path.GetDirectoryName(e.FullPath));
            this.Deleted?.Invoke(this, new FileSystemEventArgs(e.ChangeType, directoryPathAdjustedBack, Path.GetFileName(e.Name)));
        }
    }
}
