/*
 * Describes Flight Simulator 2004: titles, id, file locations and the checks that recognise its
 * install folder. The base class lists it as supported only when a particular uninstall registry
 * key is missing. Because Is64Bit keeps the base default of false, the registry lookup adds
 * Wow6432Node on 64-bit Windows. A folder qualifies when it has a Sound folder and fs9.exe but no
 * fsx.exe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jaltavia.EditVoicepack.DomainModel.Exceptions;
using Jaltavia.EditVoicepack.DomainModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel.Gvp.GvpGenerators;
using Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using Microsoft.Win32;

namespace Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions
{
    public class FlightSimulator2004Definition : FlightSimulatorDefinition
    {
        public override string Id
        {
            get { return "FS9"; }
        }

        public override bool IsGvpSource
        {
            get { return false; }
        }

        public override GvpContentIdentifier GvpContentIdentifier
        {
            get { return GvpContentIdentifier.Fsx; }
        }

        public override string FullTitle
        {
            get { return "Microsoft® Flight Simulator 2004: A Century of Flight"; }
        }

        public override string MediumTitle
        {
            get { return "Flight Simulator 2004"; }
        }

        public override string ShortTitle
        {
            get { return "FS2004"; }
        }

        public override string ProcessName
        {
            get { return "FS9"; }
        }

        public override string GetAirlinersCfgPath(string fsRootDirectory)
        {
            // Overrides the base default of Airlines.cfg in the root folder with
            // Aircraft\airlines.cfg.
            return Path.Combine(fsRootDirectory, @"Aircraft\airlines.cfg");
        }

        public override string DetectFlightSimulatorInstallLocation()
        {
            // On 64-bit Windows this reads HKLM\SOFTWARE\Wow6432Node\Microsoft\Microsoft
            // Games\Flight Simulator\9.0, value "Exe Path".
            return GetPathFromRegistryKey(@"Microsoft\Microsoft Games\Flight Simulator\9.0", "Exe Path");
        }

        public override string GetSceneryCfgPath(string flightSimulatorRootFolder)
        {
            return Path.Combine(flightSimulatorRootFolder, "scenery.cfg");
        }

        public override IEnumerable<string> GetMainConfigPaths()
        {
            // An empty sequence, so callers iterating main config paths get nothing for this
            // simulator.
            yield break;
        }

        public override string MainExecutableFilename
        {
            get { return "fs9.exe"; }
        }

        public override string SoundAtcRelativePath
        {
            get { return "Sound"; }
        }

        /// <summary>
        /// Both checks always run so the report lists each one; a folder holding both fs9.exe and
        /// fsx.exe is rejected.
        /// </summary>
        protected override bool IsInstalledInFolderDefinitionSpecific(string fullFolderPath, StringBuilder report)
        {
            var fs9ExePath = Path.Combine(fullFolderPath, "fs9.exe");
            var conditionsMet = true;

            Telemetry.CollectFileInCaseOfError(fs9ExePath);
            if (SystemAccess.FileExists(fs9ExePath) == false)
            {
                report.AppendLine("  [Condition not met] FS9.EXE should be at: " + fs9ExePath);
                conditionsMet = false;
            }
            else
            {
                report.AppendLine("  [Condition met] FS9.EXE should be at: " + fs9ExePath);
            }

            var fsxExePath = Path.Combine(fullFolderPath, "fsx.exe");
            Telemetry.CollectFileInCaseOfError(fsxExePath);
            if (SystemAccess.FileExists(fsxExePath))
            {
                report.AppendLine("  [Condition not met] FSX.EXE should not be at: " + fsxExePath);
                conditionsMet = false;
            }
            else
            {
                report.AppendLine("  [Condition met] FSX.EXE should not be at: " + fsxExePath);
            }

            return conditionsMet;
        }

        public override bool IsExperimental
        {
            get { return true; }
        }

        public override Type GvpGeneratorType
        {
            get { return typeof (GvpGenerator2004); }
        }
    }
}
