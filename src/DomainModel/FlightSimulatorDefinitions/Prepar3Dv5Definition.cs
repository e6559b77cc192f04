/*
 * Describes Prepar3D v5 on top of the v4 definition, replacing each v4 folder name with its v5
 * counterpart and expecting major executable version 5. Config, SimObjects and add-on config files
 * are found by searching three special folders and keeping only the files that exist. The search
 * helper is declared again here because the v4 one is private, and this copy is protected so the
 * v6 definition can reuse it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions
{
    public class Prepar3Dv5Definition : Prepar3Dv4Definition
    {
        public override string Id => "P3Dv5";

        public override IEnumerable<string> GetMainConfigPaths()
        {
            return GetSpecialFolderBasedPaths(@"Lockheed Martin\Prepar3D v5\Prepar3D.CFG");
        }

        public override IEnumerable<string> GetSimObjectCfgPaths()
        {
            return GetSpecialFolderBasedPaths(@"Lockheed Martin\Prepar3D v5\SimObjects.CFG");
        }

        public override string FullTitle => "Lockheed Martin's Prepar3D® v5";

        public override string MediumTitle => "Prepar3D v5";

        public override string ShortTitle => "P3Dv5";

        public override string DetectFlightSimulatorInstallLocation()
        {
            return GetPathFromRegistryKey(@"Lockheed Martin\Prepar3D v5", "SetupPath");
        }

        protected override int ExpectedMajorExeFileVersion => 5;

        public override string GetSceneryCfgPath(string flightSimulatorRootFolder)
        {
            return Path.Combine(
                SystemAccess.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Lockheed Martin\Prepar3D v5\SCENERY.CFG");
        }

        public override string GetAirlinersCfgPath(string fsRootDirectory)
        {
            return Path.Combine(
                SystemAccess.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Lockheed Martin\Prepar3D v5\Airlines.cfg");
        }

        public override string AddonXmlFolder
        {
            get
            {
                // Returns null when Documents\Prepar3D v5 Add-ons does not exist, so callers must
                // handle a missing folder.
                var folder = Path.Combine(SystemAccess.GetFolderPath(Environment.SpecialFolder.Personal), @"Prepar3D v5 Add-ons");

                if (!SystemAccess.DirectoryExists(folder))
                    return null;

                return folder;
            }
        }

        /// <summary>
        /// The search order is LocalApplicationData, ApplicationData, CommonApplicationData, so if
        /// the file exists in both the local and the common folder, the local path comes first.
        /// Nothing is cached, and each enumeration checks the disk again.
        /// </summary>
        protected IEnumerable<string> GetSpecialFolderBasedPaths(string pathRelativeToSpecialFolder)
        {
            var specialFolders = new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData };
            foreach (var specialFolder in specialFolders)
            {
                var potentialPath = Path.Combine(SystemAccess.GetFolderPath(specialFolder), pathRelativeToSpecialFolder);
                if (SystemAccess.FileExists(potentialPath))
                    yield return potentialPath;
            }
        }

        /// <summary>
        /// The sequence is empty when no add-ons.cfg exists in any of the three folders.
        /// </summary>
        public override IEnumerable<string> AddOnXmlConfigFilePaths => GetSpecialFolderBasedPaths(@"Lockheed Martin\Prepar3D v5\add-ons.cfg");

        public override Encoding AirlinersCfgPathEncoding => Encoding.Unicode;

        public override bool Is64Bit => true;
    }
}
