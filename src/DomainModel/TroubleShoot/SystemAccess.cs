using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances;
using Microsoft.Win32;

namespace Jaltavia.EditVoicepack.DomainModel.TroubleShoot
{
    /// <summary>
    /// The one gate of the program to the file system, the registry and file versions, so that
    /// every access can be traced in one place.
    /// </summary>
    internal static class SystemAccess
    {
        /// <summary>
        /// Watched folders by the full path the watcher was created on, with the path as the
        /// caller gave it.
        /// </summary>
        private static readonly Dictionary<string, string> watchedPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static bool HasWindowsAcls => Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static bool Is64Bit => Environment.Is64BitOperatingSystem;

        public static bool FileExists(string path) => File.Exists(OnDisk(path));

        public static bool DirectoryExists(string path) => Directory.Exists(OnDisk(path));

        public static void CreateDirectory(string path) => Directory.CreateDirectory(OnDisk(path));

        public static void DeleteFile(string path) => File.Delete(OnDisk(path));

        public static void MoveFile(string sourceFileName, string destFileName) => File.Move(OnDisk(sourceFileName), OnDisk(destFileName));

        public static FileStream CreateFileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
        {
            return new FileStream(OnDisk(path), mode, access, share, bufferSize, options);
        }

        public static IEnumerable<string> GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return FindBelow(path, folder => Directory.GetFiles(folder, searchPattern, searchOption));
        }

        public static IEnumerable<string> GetDirectories(string path, string searchPattern, SearchOption searchOption)
        {
            return FindBelow(path, folder => Directory.GetDirectories(folder, searchPattern, searchOption));
        }

        public static string[] ReadAllLines(string path) => File.ReadAllLines(OnDisk(path));

        public static string[] ReadAllLines(string path, Encoding encoding) => File.ReadAllLines(OnDisk(path), encoding);

        public static void WriteAllText(string path, string contents, Encoding encoding) => File.WriteAllText(OnDisk(path), contents, encoding);

        public static DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(OnDisk(path));

        public static void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc) => File.SetLastWriteTimeUtc(OnDisk(path), lastWriteTimeUtc);

        /// <summary>
        /// Without Windows ACLs there is no list to read: the rules added to the empty one are
        /// given by <see cref="SetAccessControl"/> with the platform's own call.
        /// </summary>
        public static DirectorySecurity GetAccessControl(string path)
        {
            return HasWindowsAcls ? Directory.GetAccessControl(path) : new DirectorySecurity();
        }

        /// <summary>
        /// Where the platform has no Windows ACLs, everyone gets read, write and search rights on
        /// the folder instead (mode 0777).
        /// </summary>
        public static void SetAccessControl(string path, DirectorySecurity directorySecurity)
        {
            if (HasWindowsAcls)
            {
                Directory.SetAccessControl(path, directorySecurity);
            }
            else if (chmod(path, 0x1FF) != 0)
            {
                throw new UnauthorizedAccessException("Unable to give everyone write access to " + path + " (errno " + Marshal.GetLastWin32Error() + ").");
            }
        }

        public static string GetFolderPath(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);

        /// <summary>
        /// The full path without a trailing separator, so the same folder always has the same
        /// text.
        /// </summary>
        public static string NormalizePathName(string path)
        {
            string fullPath = Path.GetFullPath(path);
            string trimmed = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return trimmed.Length == 0 || trimmed.EndsWith(Path.VolumeSeparatorChar.ToString(), StringComparison.Ordinal) ? fullPath : trimmed;
        }

        /// <summary>
        /// Watchers are created on the full path of a folder. This gives a path below a watched
        /// folder back in the form the folder was given in.
        /// </summary>
        public static string AdjustFilePathBack(string path)
        {
            lock (watchedPaths)
            {
                foreach (KeyValuePair<string, string> watched in watchedPaths)
                {
                    if (path.Equals(watched.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        return watched.Value;
                    }

                    if (path.StartsWith(watched.Key + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        return watched.Value + path.Substring(watched.Key.Length);
                    }
                }
            }

            return path;
        }

        public static FileSystemWatcherProxy CreateFileSystemWatcher(string path, string filter)
        {
            string fullPath = OnDisk(NormalizePathName(path));
            lock (watchedPaths)
            {
                watchedPaths[fullPath] = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }

            return new FileSystemWatcherProxy(fullPath, filter);
        }

        public static FileVersionInfo GetVersionInfo(string fileName) => FileVersionInfo.GetVersionInfo(OnDisk(fileName));

        /// <summary>
        /// Null when the key or the value is missing.
        /// </summary>
        public static string TryGetRegistryValue(RegistryKey rootKey, string keyPath, string valueName)
        {
            using (RegistryKey key = rootKey.OpenSubKey(keyPath))
            {
                return key?.GetValue(valueName) as string;
            }
        }

        public static bool CheckRegistryKeyExists(RegistryKey rootKey, string keyPath)
        {
            using (RegistryKey key = rootKey.OpenSubKey(keyPath))
            {
                return key != null;
            }
        }

        public static Dictionary<string, Dictionary<string, string>> ReadIniFileContent(string path, bool makeCategoriesAndKeysInvariantUpperCase, Regex categoryNameInclusionRegex)
        {
            return IniFileContent.Read(OnDisk(path), makeCategoriesAndKeysInvariantUpperCase, categoryNameInclusionRegex);
        }

        /// <summary>
        /// Windows finds a file whatever the case of its name and takes a backslash as a
        /// separator, and the program's paths count on it (it lower-cases the SimObjects paths,
        /// for example). Elsewhere each part of a path that is not there as written is matched
        /// against the names in its folder without regard to case; a part with no match is kept.
        /// </summary>
        private static string OnDisk(string path)
        {
            if (Path.DirectorySeparatorChar == '\\' || string.IsNullOrEmpty(path))
            {
                return path;
            }

            string slashed = path.Replace('\\', '/');
            string parent = Path.GetDirectoryName(slashed);
            if (File.Exists(slashed) || Directory.Exists(slashed) || string.IsNullOrEmpty(parent))
            {
                return slashed;
            }

            parent = OnDisk(parent);
            string name = Path.GetFileName(slashed);
            if (Directory.Exists(parent))
            {
                foreach (string entry in Directory.EnumerateFileSystemEntries(parent))
                {
                    if (string.Equals(Path.GetFileName(entry), name, StringComparison.OrdinalIgnoreCase))
                    {
                        return entry;
                    }
                }
            }

            return Path.Combine(parent, name);
        }

        /// <summary>
        /// The paths found start with the folder as it was given, as on Windows, wherever the
        /// folder was found.
        /// </summary>
        private static IEnumerable<string> FindBelow(string path, Func<string, string[]> find)
        {
            string onDisk = OnDisk(path);
            return find(onDisk).Select(found => path + found.Substring(onDisk.Length)).ToArray();
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, int mode);
    }
}
