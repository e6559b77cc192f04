/*
 * Describes FSX to the rest of the program: its titles, executable and process names, the ATC
 * sound subfolder, and where its config file, scenery list and install folder are found. Config
 * and scenery paths are built from Windows special folders through SystemAccess, and the install
 * folder comes from a registry lookup. IsInstalledInFolderDefinitionSpecific decides whether a
 * given folder holds this simulator and writes one report line for each check. Its content is
 * tagged Fsx and built by GvpGeneratorFsx.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jaltavia.EditVoicepack.DomainModel.Gvp.GvpGenerators;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions
{
    public class MicrosoftFlightSimulatorXDefinition : FlightSimulatorDefinition
    {
        /// <summary>
        /// Id and the static Identifier return the same "FSX" text, and the static one lets callers
        /// compare against it without an instance.
        /// </summary>
        public override string Id => Identifier;

        public static string Identifier => "FSX";

        public override bool IsGvpSource => true;

        public override GvpContentIdentifier GvpContentIdentifier => GvpContentIdentifier.Fsx;

        public override bool AllowUseInAnySimulator => true;

        /// <summary>
        /// Yields exactly one path without testing whether the file exists, so callers always get a
        /// candidate FSX.CFG location.
        /// </summary>
        public override IEnumerable<string> GetMainConfigPaths()
        {
            // FSX.CFG lives in the roaming ApplicationData folder.
            var appDataFolder = SystemAccess.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            yield return Path.Combine(appDataFolder, @"Microsoft\FSX\FSX.CFG");
        }

        public override string MainExecutableFilename => "FSX.exe";

        public override string SoundAtcRelativePath => @"Sound\ATC";

        public override string FullTitle => "Microsoft Flight Simulator X";

        public override string MediumTitle => "Flight Simulator X";

        public override string ShortTitle => "FSX";

        public override string ProcessName => "fsx";

        public override string DetectFlightSimulatorInstallLocation()
        {
            return GetPathFromRegistryKey(@"Microsoft\Microsoft Games\Flight Simulator\10.0", "SetupPath");
        }

        protected override bool IsInstalledInFolderDefinitionSpecific(string fullFolderPath, StringBuilder report)
        {
            // All three checks run even after one fails, so the report lists every condition. The
            // folder passes only if fsx.exe is present and neither FSXSEConfig.exe nor
            // Prepar3D.exe is.
            bool isValid = true;

            var condition1Path = Path.Combine(fullFolderPath, "fsx.exe");
            Telemetry.CollectFileInCaseOfError(condition1Path);
            if (SystemAccess.FileExists(condition1Path))
                report.AppendLine($"  [Condition met] FSX.EXE should be at: {condition1Path}");
            else
            {
                isValid = false;
                report.AppendLine($"  [Condition not met] FSX.EXE should be at: {condition1Path}");
            }

            // A folder that holds fsx.exe and also FSXSEConfig.exe or Prepar3D.exe is rejected.
            // For example, fsx.exe together with Prepar3D.exe gives false, with two lines marked
            // met and one marked not met.
            var condition3Path = Path.Combine(fullFolderPath, "FSXSEConfig.exe");
            Telemetry.CollectFileInCaseOfError(condition3Path);
            if (!SystemAccess.FileExists(condition3Path))
                report.AppendLine($"  [Condition met] FSXSEConfig.EXE should not be at: {condition3Path}");
            else
            {
                isValid = false;
                report.AppendLine($"  [Condition not met] FSXSEConfig.EXE should not be at: {condition3Path}");
            }

            var condition4Path = Path.Combine(fullFolderPath, "Prepar3D.exe");
            Telemetry.CollectFileInCaseOfError(condition4Path);
            if (!SystemAccess.FileExists(condition4Path))
                report.AppendLine($"  [Condition met] Prepar3D.EXE should not be at: {condition4Path}");
            else
            {
                isValid = false;
                report.AppendLine($"  [Condition not met] Prepar3D.EXE should not be at: {condition4Path}");
            }

            return isValid;
        }

        public override string GetSceneryCfgPath(string flightSimulatorRootFolder)
        {
            // The scenery list is resolved under the machine-wide CommonApplicationData folder,
            // not the roaming folder used for FSX.CFG.
            return Path.Combine(SystemAccess.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\FSX\SCENERY.CFG");
        }

        public override Type GvpGeneratorType => typeof(GvpGeneratorFsx);
    }
}
