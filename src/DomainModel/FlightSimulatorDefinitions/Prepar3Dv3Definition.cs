/*
 * Describes Prepar3D v3 by overriding the v2 definition's titles, registry key and file locations
 * with v3 folders, and by setting the expected major version of the executable to 3.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions
{
    public class Prepar3Dv3Definition : Prepar3Dv2Definition
    {
        public override string Id => "P3Dv3";

        public override IEnumerable<string> GetMainConfigPaths()
        {
            var appDataFolder = SystemAccess.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            yield return Path.Combine(appDataFolder, @"Lockheed Martin\Prepar3D v3\Prepar3D.CFG");
        }

        public override string FullTitle => "Lockheed Martin's Prepar3D® v3";

        public override string MediumTitle => "Prepar3D v3";

        public override string ShortTitle => "P3Dv3";

        public override string DetectFlightSimulatorInstallLocation()
        {
            return GetPathFromRegistryKey(@"Lockheed Martin\Prepar3D v3", "SetupPath");
        }

        /// <summary>
        /// A v3 Prepar3D.exe reports FileMajorPart 3 and matches, while executables of other
        /// editions do not.
        /// </summary>
        protected override int ExpectedMajorExeFileVersion => 3;

        public override string GetSceneryCfgPath(string flightSimulatorRootFolder)
        {
            return Path.Combine(SystemAccess.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Lockheed Martin\Prepar3D v3\SCENERY.CFG");
        }

        /// <summary>
        /// Resolved under the machine-wide CommonApplicationData folder, beside this edition's
        /// SCENERY.CFG.
        /// </summary>
        public override string GetAirlinersCfgPath(string fsRootDirectory)
        {
            return Path.Combine(
                SystemAccess.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Lockheed Martin\Prepar3D v3\Airlines.cfg");
        }
    }
}
