using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Jaltavia.EditVoicepack.DomainModel
{
    /// <summary>
    /// Traces and exceptions go to System.Diagnostics.Trace. The files and folders named for
    /// collection are remembered for an error report.
    /// </summary>
    internal static class Telemetry
    {
        private static readonly object syncRoot = new object();
        private static readonly HashSet<string> filesToCollect = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> foldersToCollect = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void TrackException(Exception exception)
        {
            Trace.TraceError(exception.ToString());
        }

        public static void TrackTraceInformation(string format, params object[] args)
        {
            Trace.TraceInformation(args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
        }

        public static void CollectFileInCaseOfError(string path)
        {
            lock (syncRoot)
            {
                filesToCollect.Add(path);
            }
        }

        /// <summary>
        /// A folder is remembered with its file pattern and whether subfolders count, as
        /// "folder|pattern|recursive".
        /// </summary>
        public static void CollectFolderInCaseOfError(string folder, string pattern, bool recursive)
        {
            lock (syncRoot)
            {
                foldersToCollect.Add(folder + "|" + pattern + "|" + recursive);
            }
        }
    }
}
