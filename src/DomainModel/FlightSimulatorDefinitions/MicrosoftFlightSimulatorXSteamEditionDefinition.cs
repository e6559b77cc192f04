/*
 * Extends the FSX definition for the Steam edition, changing its id, titles, registry key, config
 * and scenery locations, and install-folder checks. Main config and scenery.cfg each prefer a
 * fixed file under application data and fall back to the base result when it is absent. A folder
 * qualifies when the base ATC check passes and it holds fsx.exe and FSXSEConfig.exe but no
 * Prepar3D.exe. In the supported list it follows the plain FSX definition, which GetDefinition
 * tries first.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using System;

namespace Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions
{
    public class MicrosoftFlightSimulatorXSteamEditionDefinition : MicrosoftFlightSimulatorXDefinition
    {
        public override string Id
        {
            get { return "FSXSE"; }
        }

        public override IEnumerable<string> GetMainConfigPaths()
        {
            // Per-user roaming application data; this path is returned only if the file exists.
            var config = Path.Combine(SystemAccess.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft\\FSX-SE\\FSX_SE.CFG");
            if (SystemAccess.FileExists(config))
            {
                return new[] { config };
            }
            // Otherwise the inherited FSX config paths are used.
            return base.GetMainConfigPaths(); 
        }

        public override string FullTitle
        {
            get { return "Microsoft Flight Simulator X: Steam Edition"; }
        }

        public override string MediumTitle
        {
            get { return "Flight Simulator X: SE"; }
        }

        public override string ShortTitle
        {
            get { return "FSX:SE"; }
        }

        public override string DetectFlightSimulatorInstallLocation()
        {
            // Read under HKLM through the base helper, whose Wow6432Node choice follows the
            // inherited Is64Bit.
            return GetPathFromRegistryKey(@"DovetailGames\FSX", "Install_Path");
        }

        /// <summary>
        /// All three checks always run and each adds a report line, so one report shows every
        /// missing or unexpected file.
        /// </summary>
        protected override bool IsInstalledInFolderDefinitionSpecific(string fullFolderPath, StringBuilder report)
        {
            bool conditionsMet = true;

            string fsxExeFile = Path.Combine(fullFolderPath, "fsx.exe");
            Telemetry.CollectFileInCaseOfError(fsxExeFile);

            if (SystemAccess.FileExists(fsxExeFile))
            {
                report.AppendLine("  [Condition met] FSX.EXE should be at: " + fsxExeFile);
            }
            else
            {
                report.AppendLine("  [Condition not met] FSX.EXE should be at: " + fsxExeFile);
                conditionsMet = false;
            }

            string fsxConfigExe = Path.Combine(fullFolderPath, "FSXSEConfig.exe");
            Telemetry.CollectFileInCaseOfError(fsxConfigExe);
            if (SystemAccess.FileExists(fsxConfigExe))
            {
                report.AppendLine("  [Condition met] FSXSEConfig.EXE should be at: " + fsxConfigExe);
            }
            else
            {
                report.AppendLine("  [Condition not met] FSXSEConfig.EXE should be at: " + fsxConfigExe);
                conditionsMet = false;
            }

            // A folder containing Prepar3D.exe is rejected even when both FSX files are present.
            string prepar3DExeFile = Path.Combine(fullFolderPath, "Prepar3D.exe");
            Telemetry.CollectFileInCaseOfError(prepar3DExeFile);

            if (SystemAccess.FileExists(prepar3DExeFile) == false)
            {
                report.AppendLine("  [Condition met] Prepar3D.EXE should not be at: " + prepar3DExeFile);
            }
            else
            {
                report.AppendLine("  [Condition not met] Prepar3D.EXE should not be at: " + prepar3DExeFile);
                conditionsMet = false;
            }

            return conditionsMet;
        }

        public override string GetSceneryCfgPath(string flightSimulatorRootFolder)
        {
            // try common data:

            var scenery = Path.Combine(SystemAccess.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft\\FSX-SE\\SCENERY.CFG");
            // Passed to telemetry before the existence test, whether or not the file is there.
            Telemetry.CollectFileInCaseOfError(scenery);
            if (SystemAccess.FileExists(scenery))
            {
                return scenery;
            }

            // fallback to root folder version:
            return base.GetSceneryCfgPath(flightSimulatorRootFolder);
        }
    }
}
