/*
 * Describes Flight Sim World to the rest of the program: its titles and id, where its ATC sounds
 * and default voicepack live, which generator builds its voicepacks, and how to recognise an
 * install folder. The install path comes from a current-user registry value. A folder counts as an
 * installation when the base class finds Sound\ATC and this class then finds fsw.exe with major
 * file version 1. It is not in the base class's SupportedFlightSimulators list, so GetDefinition
 * never returns it and its DisplayOrder is -1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel.Gvp.GvpGenerators;
using Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using Microsoft.Win32;

namespace Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions
{
    public class DovetailFlightSimWorldDefinition : FlightSimulatorDefinition
    {
        public override string Id
        {
            get { return "FSW"; }
        }

        public override string FullTitle
        {
            get { return "Dovetail Games Flight Sim World"; }
        }

        public override string MediumTitle
        {
            get { return "Flight Sim World"; }
        }

        public override string ShortTitle
        {
            get { return "FSW"; }
        }

        /// <summary>
        /// Being true, GetPathFromRegistryKey reads the key directly under SOFTWARE, with no
        /// Wow6432Node segment, even on 64-bit Windows.
        /// </summary>
        public override bool Is64Bit
        {
            get { return true; }
        }

        public override GvpContentIdentifier GvpContentIdentifier
        {
            get { return GvpContentIdentifier.Fsw; }
        }

        public override bool IsGvpSource
        {
            get { return true; }
        }

        public override string MainExecutableFilename
        {
            get { return "FSW.exe"; }
        }

        public override string ProcessName
        {
            get { return "FSW"; }
        }

        public override string DetectFlightSimulatorInstallLocation()
        {
            // Resolves to HKEY_CURRENT_USER\SOFTWARE\Dovetail Games\Flight Sim World\1.0, value
            // AppPath.
            return GetPathFromRegistryKey(Registry.CurrentUser, @"Dovetail Games\Flight Sim World\1.0", "AppPath");
        }

        public override bool IsExperimental
        {
            get { return true; }
        }

        /// <summary>
        /// Runs only after the base IsInstalledInFolder has found Sound\ATC; it adds one report
        /// line per condition and returns false if any fails.
        /// </summary>
        protected override bool IsInstalledInFolderDefinitionSpecific(string fullFolderPath, StringBuilder report)
        {
            bool conditionsMet = true;

            string fswExeFile = Path.Combine(fullFolderPath, "fsw.exe");
            // The path goes to telemetry before the existence test, so this call happens whether
            // or not the file is found.
            Telemetry.CollectFileInCaseOfError(fswExeFile);

            if (SystemAccess.FileExists(fswExeFile))
            {
                report.AppendLine("  [Condition met] FSW.EXE should be at: " + fswExeFile);
            }
            else
            {
                report.AppendLine("  [Condition not met] FSW.EXE should be at: " + fswExeFile);
                conditionsMet = false;
            }

            // The version is read only for an existing exe, so a missing file yields a single
            // not-met line.
            if (conditionsMet)
            {
                var fswExeFileVersion = SystemAccess.GetVersionInfo(fswExeFile);
                int fswMajorVersion = fswExeFileVersion.FileMajorPart;
                var expectedMajorVersion = 1;
                if (fswMajorVersion == expectedMajorVersion)
                {
                    report.AppendLine(String.Format("  [Condition met] FSW.EXE should have major file version {0}, got major version {1}. The full version is {2}.", expectedMajorVersion, fswMajorVersion, fswExeFileVersion.FileVersion));
                }
                else
                {
                    report.AppendLine(String.Format("  [Condition not met] FSW.EXE should have major file version {0}, got major version {1}. The full version is {2}.", expectedMajorVersion, fswMajorVersion, fswExeFileVersion.FileVersion));
                    conditionsMet = false;
                }
            }

            return conditionsMet;
        }

        public override string SoundAtcRelativePath
        {
            get { return @"Sound\ATC"; }
        }

        public override string DefaultVoicepackFileName
        {
            get { return "ATCVoicepackMainMultiLang.gvp"; }
        }

        public override Type GvpGeneratorType
        {
            get { return typeof (GvpGeneratorFsw); }
        }

        /// <summary>
        /// Yields exactly one path under roaming application data, without checking that the file
        /// exists.
        /// </summary>
        public override IEnumerable<string> GetMainConfigPaths()
        {
            var appDataFolder = SystemAccess.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            yield return Path.Combine(appDataFolder, @"Dovetail Games\FSW\FSW.CFG");
        }

        public override string GetSceneryCfgPath(string flightSimulatorRootFolder)
        {
            return Path.Combine(flightSimulatorRootFolder, "Scenery.cfg");
        }

        public override string ToString()
        {
            return base.ToString();
        }
    }
}
