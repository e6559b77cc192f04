/*
 * Describes Prepar3D v1: its titles, executable and process names, the roaming-folder config path,
 * the registry key that holds the install folder, and the machine-wide scenery path. The folder
 * check first requires Prepar3D.exe and then compares the executable's major file version with
 * ExpectedMajorExeFileVersion, so a folder holding a different edition is refused. That expected
 * version is virtual, so a subclass reuses the same check by returning its own number. Content is
 * tagged Fsx and built with GvpGeneratorFsx.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jaltavia.EditVoicepack.DomainModel.Gvp.GvpGenerators;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions
{
    public class Prepar3Dv1Definition : FlightSimulatorDefinition
    {
        public override string Id => "P3D";

        public override bool IsGvpSource => true;

        public override GvpContentIdentifier GvpContentIdentifier => GvpContentIdentifier.Fsx;

        /// <summary>
        /// Yields one path and does not check whether the file exists.
        /// </summary>
        public override IEnumerable<string> GetMainConfigPaths()
        {
            var appDataFolder = SystemAccess.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            yield return Path.Combine(appDataFolder, @"Lockheed Martin\Prepar3D\Prepar3D.CFG");
        }

        public override string MainExecutableFilename => "Prepar3d.exe";

        public override string SoundAtcRelativePath => @"Sound\ATC";

        public override string FullTitle => "Lockheed Martin® Prepar3D®";

        public override string MediumTitle => "Prepar3D v1";

        public override string ShortTitle => "P3Dv1";

        public override string ProcessName => "Prepar3D";

        public override string DetectFlightSimulatorInstallLocation()
        {
            return GetPathFromRegistryKey(@"LockheedMartin\Prepar3D", "SetupPath");
        }

        protected override bool IsInstalledInFolderDefinitionSpecific(string fullFolderPath, StringBuilder report)
        {
            bool isValid = true;

            var condition1Path = Path.Combine(fullFolderPath, "Prepar3D.exe");
            Telemetry.CollectFileInCaseOfError(condition1Path);
            if (SystemAccess.FileExists(condition1Path))
                report.AppendLine($"  [Condition met] Prepar3D.EXE should be at: {condition1Path}");
            else
            {
                isValid = false;
                report.AppendLine($"  [Condition not met] Prepar3D.EXE should be at: {condition1Path}");
            }

            // The version lookup runs only once the executable is known to exist, so a missing exe
            // produces a single report line and returns false.
            if (isValid)
            {
                var exeFileVersion = SystemAccess.GetVersionInfo(condition1Path);
                int actualMajorVersion = exeFileVersion.FileMajorPart;
                // Only the major part is compared. An exe whose FileMajorPart is 1 passes, while a
                // v4 executable reports 4 and fails, and the report line carries the full version
                // text.
                if (actualMajorVersion == ExpectedMajorExeFileVersion)
                    report.AppendLine($"  [Condition met] Prepar3D should have major file version {ExpectedMajorExeFileVersion}, got major version {actualMajorVersion}. The full version is {exeFileVersion.FileVersion}.");
                else
                {
                    report.AppendLine($"  [Condition not met] Prepar3D should have major file version {ExpectedMajorExeFileVersion}, got major version {actualMajorVersion}. The full version is {exeFileVersion.FileVersion}.");
                    isValid = false;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Returns 1 for this edition, and subclasses override it with their own major number.
        /// </summary>
        protected virtual int ExpectedMajorExeFileVersion => 1;

        public override string GetSceneryCfgPath(string flightSimulatorRootFolder)
        {
            return Path.Combine(SystemAccess.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Lockheed Martin\Prepar3D\SCENERY.CFG");
        }

        public override Type GvpGeneratorType => typeof(GvpGeneratorFsx);
    }
}
