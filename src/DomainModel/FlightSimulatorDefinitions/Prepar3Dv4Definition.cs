/*
 * Describes Prepar3D v4 on top of the v3 definition: new titles, a new registry key, expected
 * major version 4, and add-on, SimObjects and airline settings. Its config files are searched for
 * in three special folders, and only paths of files that exist are returned, so callers may get
 * none, one or several. It also reports a 64-bit simulator and a UTF-16 encoding for the airlines
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions
{
    public class Prepar3Dv4Definition : Prepar3Dv3Definition
    {
        public override string Id => "P3Dv4";

        public override IEnumerable<string> GetMainConfigPaths()
        {
            return GetSpecialFolderBasedPaths(@"Lockheed Martin\Prepar3D v4\Prepar3D.CFG");
        }

        public override IEnumerable<string> GetSimObjectCfgPaths()
        {
            return GetSpecialFolderBasedPaths(@"Lockheed Martin\Prepar3D v4\SimObjects.CFG");
        }

        public override string FullTitle => "Lockheed Martin's Prepar3D® v4";

        public override string MediumTitle => "Prepar3D v4";

        public override string ShortTitle => "P3Dv4";

        public override string DetectFlightSimulatorInstallLocation()
        {
            return GetPathFromRegistryKey(@"Lockheed Martin\Prepar3D v4", "SetupPath");
        }

        protected override int ExpectedMajorExeFileVersion => 4;

        public override string GetSceneryCfgPath(string flightSimulatorRootFolder)
        {
            return Path.Combine(
                SystemAccess.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Lockheed Martin\Prepar3D v4\SCENERY.CFG");
        }

        public override string GetAirlinersCfgPath(string fsRootDirectory)
        {
            return Path.Combine(
                SystemAccess.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Lockheed Martin\Prepar3D v4\Airlines.cfg");
        }

        public override string AddonXmlFolder
        {
            get
            {
                // The add-ons folder sits under the user's Documents folder, and null is returned
                // when it is absent instead of a path that does not exist.
                var folder = Path.Combine(SystemAccess.GetFolderPath(Environment.SpecialFolder.Personal), @"Prepar3D v4 Add-ons");

                if (!SystemAccess.DirectoryExists(folder))
                    return null;

                return folder;
            }
        }

        /// <summary>
        /// Checks LocalApplicationData, then roaming ApplicationData, then CommonApplicationData,
        /// and yields each existing file in that order. For example, a Prepar3D.CFG found only in
        /// roaming AppData gives one path, and none anywhere gives an empty sequence. The sequence
        /// is lazy, so the disk checks run again each time it is enumerated.
        /// </summary>
        private IEnumerable<string> GetSpecialFolderBasedPaths(string pathRelativeToSpecialFolder)
        {
            var specialFolders = new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData };
            foreach (var specialFolder in specialFolders)
            {
                var potentialPath = Path.Combine(SystemAccess.GetFolderPath(specialFolder), pathRelativeToSpecialFolder);
                if (SystemAccess.FileExists(potentialPath))
                    yield return potentialPath;
            }
        }

        public override IEnumerable<string> AddOnXmlConfigFilePaths => GetSpecialFolderBasedPaths(@"Lockheed Martin\Prepar3D v4\add-ons.cfg");

        /// <summary>
        /// Encoding.Unicode is UTF-16 little-endian.
        /// </summary>
        public override Encoding AirlinersCfgPathEncoding => Encoding.Unicode;

        public override bool Is64Bit => true;
    }
}
