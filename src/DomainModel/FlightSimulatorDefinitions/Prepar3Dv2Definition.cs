/*
 * Describes Prepar3D v2 for detection: its id and titles, the registry key holding its setup path,
 * the per-user main config under application data, and the shared scenery file under common
 * application data. Everything else, including the folder check, comes from the v1 definition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions
{
    /// <summary>
    /// Keeps the v1 folder check and expects major executable version 2.
    /// </summary>
    public class Prepar3Dv2Definition : Prepar3Dv1Definition
    {
        public override string Id => "P3Dv2";

        public override IEnumerable<string> GetMainConfigPaths()
        {
            var appDataFolder = SystemAccess.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            yield return Path.Combine(appDataFolder, @"Lockheed Martin\Prepar3D v2\Prepar3D.CFG");
        }

        public override string FullTitle => "Lockheed Martin's Prepar3D® v2";

        public override string MediumTitle => "Prepar3D v2";

        public override string ShortTitle => "P3Dv2";

        public override string DetectFlightSimulatorInstallLocation()
        {
            return GetPathFromRegistryKey(@"Lockheed Martin\Prepar3D v2", "SetupPath");
        }

        protected override int ExpectedMajorExeFileVersion => 2;

        public override string GetSceneryCfgPath(string flightSimulatorRootFolder)
        {
            // The root folder argument is ignored, because v2 keeps SCENERY.CFG under common
            // application data and not in the install folder.
            return Path.Combine(SystemAccess.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Lockheed Martin\Prepar3D v2\SCENERY.CFG");
        }
    }
}
