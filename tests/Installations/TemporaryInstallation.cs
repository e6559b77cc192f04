using System;
using System.IO;
using System.Linq;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.Stubs.FlightSimulator;
using Microsoft.Win32;

namespace Jaltavia.EditVoicepack.Tests.Installations
{
    /// <summary>
    /// The stand-in FSX installation in a temporary folder. Disposing removes it with its
    /// registry value and configuration files, and has FlightSimInfo detect the installations
    /// again.
    /// </summary>
    internal sealed class TemporaryInstallation : IDisposable
    {
        /// <summary>
        /// The outermost folder that laying out SCENERY.CFG creates in the machine-wide folder,
        /// or null.
        /// </summary>
        private readonly string createdSceneryFolder = FirstMissingFolder(Path.GetDirectoryName(StandInInstallation.SceneryCfgPath));

        public TemporaryInstallation()
        {
            this.Folder = Path.Combine(Path.GetTempPath(), "evp-fsx-" + Guid.NewGuid().ToString("N"));
            StandInInstallation.LayOut(this.Folder);
        }

        public string Folder { get; }

        public string PathOf(params string[] parts)
        {
            return Path.Combine(new[] { this.Folder }.Concat(parts).ToArray());
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(StandInInstallation.SetupKeyPath, false);
            File.Delete(StandInInstallation.FsxCfgPath);
            File.Delete(StandInInstallation.SceneryCfgPath);
            if (this.createdSceneryFolder != null)
            {
                Directory.Delete(this.createdSceneryFolder, true);
            }

            Directory.Delete(this.Folder, true);
            FlightSimInfo.ReloadFlightSimulatorInstances();
        }

        private static string FirstMissingFolder(string folder)
        {
            string missing = null;
            for (; !Directory.Exists(folder); folder = Path.GetDirectoryName(folder))
            {
                missing = folder;
            }

            return missing;
        }
    }
}
