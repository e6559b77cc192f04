/*
 * Describes Prepar3D v6 on top of the v5 definition, pointing its titles, registry key and config,
 * scenery, airline and add-on locations at v6 folders, and expecting major executable version 6.
 * The config, SimObjects and add-on config lookups reuse the inherited protected search helper.
 * They therefore return only files that exist, in the order LocalApplicationData, ApplicationData,
 * CommonApplicationData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions
{
    public class Prepar3Dv6Definition : Prepar3Dv5Definition
    {
        public override string Id => "P3Dv6";

        /// <summary>
        /// Yields nothing when Prepar3D.CFG is in none of the three special folders, unlike the
        /// single unchecked path of the FSX and v1 definitions.
        /// </summary>
        public override IEnumerable<string> GetMainConfigPaths()
        {
            return GetSpecialFolderBasedPaths(@"Lockheed Martin\Prepar3D v6\Prepar3D.CFG");
        }

        public override IEnumerable<string> GetSimObjectCfgPaths()
        {
            return GetSpecialFolderBasedPaths(@"Lockheed Martin\Prepar3D v6\SimObjects.CFG");
        }

        public override string FullTitle => "Lockheed Martin's Prepar3D® v6";

        public override string MediumTitle => "Prepar3D v6";

        public override string ShortTitle => "P3Dv6";

        public override string DetectFlightSimulatorInstallLocation()
        {
            return GetPathFromRegistryKey(@"Lockheed Martin\Prepar3D v6", "SetupPath");
        }

        protected override int ExpectedMajorExeFileVersion => 6;

        public override string GetSceneryCfgPath(string flightSimulatorRootFolder)
        {
            return Path.Combine(
                SystemAccess.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Lockheed Martin\Prepar3D v6\SCENERY.CFG");
        }

        public override string GetAirlinersCfgPath(string fsRootDirectory)
        {
            return Path.Combine(
                            SystemAccess.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            @"Lockheed Martin\Prepar3D v6\Airlines.cfg");
        }

        public override string AddonXmlFolder
        {
            get
            {
                // A missing Documents\Prepar3D v6 Add-ons folder yields null rather than a path.
                var folder = Path.Combine(SystemAccess.GetFolderPath(Environment.SpecialFolder.Personal), @"Prepar3D v6 Add-ons");

                if (!SystemAccess.DirectoryExists(folder))
                    return null;

                return folder;
            }
        }

        public override IEnumerable<string> AddOnXmlConfigFilePaths => GetSpecialFolderBasedPaths(@"Lockheed Martin\Prepar3D v6\add-ons.cfg");

        /// <summary>
        /// Airlines.cfg for this edition is treated as UTF-16 little-endian text.
        /// </summary>
        public override Encoding AirlinersCfgPathEncoding => Encoding.Unicode;

        public override bool Is64Bit => true;
    }
}
