/*
 * Defines what each simulator definition must describe and holds the static list of supported
 * definitions. The static constructor builds that list once, in the order GetDefinition tries them
 * and DisplayOrder reports, and its decision about Flight Simulator 2004 also shapes the open-file
 * dialog filter. GetDefinition walks the list, calling IsInstalledInFolder, which checks the ATC
 * sound folder and then delegates to the subclass; all of them append to one report carried by
 * NoFlightSimulatorDetectedException. Helpers read install paths from the registry and lazily
 * enumerate add-on.xml files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Jaltavia.EditVoicepack.DomainModel.Exceptions;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using Microsoft.Win32;

namespace Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions
{
    public abstract class FlightSimulatorDefinition
    {
        /// <summary>
        /// Counts label/pattern pairs, which is the 1-based index of the last entry, "All supported
        /// Flight Simulators": six parts give 3, and with Flight Simulator 2004 eight parts give 4.
        /// </summary>
        public static int OpenFileDialogFilterDefaultIndex
        {
            get
            {
                return OpenFileDialogFilter.Split(new[] { '|' }).Length/2;
            }
        }

        /// <summary>
        /// Written only by the static constructor and read by OpenFileDialogFilter, keeping the
        /// filter in step with the supported list.
        /// </summary>
        private static bool isFlightSimulator2004Supported;

        static FlightSimulatorDefinition()
        {
            // Order matters: GetDefinition returns the first definition whose checks pass, and
            // DisplayOrder is the position in this list.
            List<FlightSimulatorDefinition> supported = new List<FlightSimulatorDefinition>
                                                            {
                                                                new MicrosoftFlightSimulatorXDefinition(),
                                                                new MicrosoftFlightSimulatorXSteamEditionDefinition(),
                                                                new Prepar3Dv1Definition(),
                                                                new Prepar3Dv2Definition(),
                                                                new Prepar3Dv3Definition(),
                                                                new Prepar3Dv4Definition(),
                                                                new Prepar3Dv5Definition(),
                                                                new Prepar3Dv6Definition(),
                                                            };

            isFlightSimulator2004Supported = false;
            // Flight Simulator 2004 is appended last, and only when DetectEditVoicepack31 finds no
            // uninstall key.
            if (DetectEditVoicepack31() == false)
            {
                supported.Add(new FlightSimulator2004Definition());
                isFlightSimulator2004Supported = true;
            }

            // Stored read-only; DisplayOrder casts it to IList to call IndexOf.
            SupportedFlightSimulators = supported.AsReadOnly();
        }

        public static string OpenFileDialogFilter
        {
            get
            {
                string result = "Microsoft Flight Simulator X|FSX.exe|" +
                                "Lockheed Martin P3D|Prepar3D.exe|" +
                                "All supported Flight Simulators|FSX.exe;Prepar3D.exe";

                if (isFlightSimulator2004Supported)
                {
                    // Puts the FS2004 pair in front and appends FS9.exe to the combined pattern,
                    // giving "...|FSX.exe;Prepar3D.exe;FS9.exe".
                    result = "Microsoft Flight Simulator 2004|FS9.exe|" + result + ";FS9.exe";
                }

                return result;
            }
        }

        public static IEnumerable<FlightSimulatorDefinition> SupportedFlightSimulators { get; private set; }

        public abstract string Id { get; }

        public abstract bool IsGvpSource { get; }

        public abstract string FullTitle { get; }

        public abstract string MediumTitle { get; }

        public abstract string ShortTitle { get; }

        public virtual string GetAirlinersCfgPath(string fsRootDirectory)
        {
            return Path.Combine(fsRootDirectory, "Airlines.cfg");
        }

        public virtual Encoding AirlinersCfgPathEncoding
        {
            get { return Encoding.Default; }
        }

        public virtual IEnumerable<string> GetSimObjectCfgPaths()
        {
            return new string[0];
        }

        /// <summary>
        /// Null means GetAddOnXmlFilePaths does no folder scan.
        /// </summary>
        public virtual string AddonXmlFolder
        {
            get { return null; }
        }

        public virtual IEnumerable<string> AddOnXmlConfigFilePaths
        {
            get { return new string[0]; }
        }

        /// <summary>
        /// An iterator: nothing, including log lines and stack pushes, runs until the caller
        /// enumerates. The folder or config file being read stays on top of currentFileNameStack
        /// while the caller handles each yielded path. Paths come first from the folder scan, then
        /// from Package sections of the config files.
        /// </summary>
        public IEnumerable<string> GetAddOnXmlFilePaths(StringBuilder log, Stack<string> currentFileNameStack)
        {
            // Case-insensitive, so the same path in different letter case counts once.
            var processedFiles = new Dictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);

            if (AddonXmlFolder != null)
            {
                currentFileNameStack.Push(AddonXmlFolder);
                log.AppendLine("scanning for add-on.xml: " + AddonXmlFolder);

                // Only immediate subfolders are scanned, and only for an add-on.xml directly
                // inside each.
                foreach (var folder in SystemAccess.GetDirectories(AddonXmlFolder, "*.*", SearchOption.TopDirectoryOnly))
                {
                    foreach (var add_on_xmlFile in SystemAccess.GetFiles(folder, "add-on.xml", SearchOption.TopDirectoryOnly))
                    {
                        yield return add_on_xmlFile; 
                        // Recorded after the yield, once the caller asks for the next item, and
                        // still before any config file is read.
                        processedFiles[add_on_xmlFile] = true;
                    }
                }

                currentFileNameStack.Pop();
            }

            // Matches section names such as "Package.0" or "package.12", but not "Package" or
            // "Package.A".
            var regex = new Regex(@"^Package\.\d+$", RegexOptions.IgnoreCase); 
            foreach (var addOnXmlConfigFilePath in AddOnXmlConfigFilePaths)
            {
                log.AppendLine("Reading add-on xml paths from " + addOnXmlConfigFilePath);
                currentFileNameStack.Push(addOnXmlConfigFilePath);

                var contents = MonitoredFlightSimInstances.IniFileContent.Read(addOnXmlConfigFilePath, true, regex);
                foreach (var section in contents)
                {
                    log.AppendLine("[" + section.Key + "]");
                    string packagePath;
                    // A section without a PATH entry is skipped after its name has been logged.
                    if (section.Value.TryGetValue("PATH", out packagePath) == false)
                    {
                        continue;
                    }
                    var add_on_xmlFile = Path.Combine(packagePath, "add-on.xml");
                    if (SystemAccess.FileExists(add_on_xmlFile))
                    {
                        // A file already yielded by the folder scan or an earlier section is
                        // logged and skipped here.
                        if (processedFiles.ContainsKey(add_on_xmlFile))
                        {
                            log.AppendLine("Skipping " + add_on_xmlFile + ", already processed.");
                            continue;
                        }
                        yield return add_on_xmlFile;
                        processedFiles[add_on_xmlFile] = true;
                    }
                    else
                    {
                        log.AppendLine("Skipping " + add_on_xmlFile + ", file not found.");
                    }
                }

                currentFileNameStack.Pop();
            }
        }

        public virtual string DefaultVoicepackFileName
        {
            get { return "USEnglishBig.gvp"; }
        }

        public virtual bool Is64Bit
        {
            get { return false; }
        }

        public virtual bool AllowUseInAnySimulator
        {
            get { return false; }
        }

        public virtual bool IsExperimental
        {
            get { return false; }
        }

        public int DisplayOrder
        {
            // Position in SupportedFlightSimulators; a definition outside the list, such as Flight
            // Sim World, gets -1.
            get { return ((IList<FlightSimulatorDefinition>)SupportedFlightSimulators).IndexOf(this); }
        }

        /// <summary>
        /// The ATC sound folder test runs first; on failure it returns false at once, so the
        /// subclass adds no lines to the report.
        /// </summary>
        internal bool IsInstalledInFolder(string fullFolderPath, StringBuilder report)
        {
            string atcSoundFolder = Path.Combine(fullFolderPath, SoundAtcRelativePath);
            if (SystemAccess.DirectoryExists(atcSoundFolder))
            {
                report.AppendLine("  [Condition met] ATC sound folder exists: " + atcSoundFolder);
            }
            else
            {
                report.AppendLine("  [Condition not met] ATC sound folder exists: " + atcSoundFolder);
                return false;
            }

            return IsInstalledInFolderDefinitionSpecific(fullFolderPath, report);
        }

        protected abstract bool IsInstalledInFolderDefinitionSpecific(string fullFolderPath, StringBuilder report);

        public abstract string DetectFlightSimulatorInstallLocation();

        protected string GetPathFromRegistryKey(string registryPathBelowLocalMachineSoftware, string valueName)
        {
            return GetPathFromRegistryKey(Registry.LocalMachine, registryPathBelowLocalMachineSoftware, valueName);
        }

        protected string GetPathFromRegistryKey(RegistryKey rootKey, string registryPathBelowSoftware, string valueName)
        {
            // Wow6432Node is inserted only when SystemAccess.Is64Bit is true and this simulator is
            // not 64-bit; Trim strips outer backslashes, so "\Foo\Bar\" becomes SOFTWARE\Foo\Bar
            // or SOFTWARE\Wow6432Node\Foo\Bar.
            var wow6432Node = SystemAccess.Is64Bit && Is64Bit == false ? @"Wow6432Node\" : "";
            var softwareKeyPath = "SOFTWARE\\" + wow6432Node + registryPathBelowSoftware.Trim('\\');
            return SystemAccess.TryGetRegistryValue(rootKey, softwareKeyPath, valueName);
        }

        public abstract string ProcessName { get; }

        /// <summary>
        /// Returns the first matching definition in list order. An exception from any check is
        /// wrapped with the report built so far; with no match it throws with the full report or
        /// returns null.
        /// </summary>
        public static FlightSimulatorDefinition GetDefinition(string fsRootPath, bool throwIfNotFound)
        {
            var report = new StringBuilder();
            try
            {
                foreach (var flightSimulator in SupportedFlightSimulators)
                {
                    report.AppendLine("* " + flightSimulator.FullTitle);
                    if (flightSimulator.IsInstalledInFolder(fsRootPath, report))
                    {
                        report.AppendLine("  All conditions met. " + flightSimulator.FullTitle + " detected in " + fsRootPath + ".");
                        return flightSimulator;
                    }
                    report.AppendLine("  One or more conditions not met. " + flightSimulator.FullTitle + " not detected in " + fsRootPath + ".");
                }
            }
            catch (Exception exc)
            {
                throw new NoFlightSimulatorDetectedException(fsRootPath, report.ToString(), exc);
            }

            if (throwIfNotFound)
            {
                throw new NoFlightSimulatorDetectedException(fsRootPath, report.ToString());
            }

            return null;
        }

        private static bool DetectEditVoicepack31()
        {
            // Here Wow6432Node depends only on SystemAccess.Is64Bit, because a static method has
            // no simulator whose bitness it could ask.
            string wow6432Node = SystemAccess.Is64Bit ? @"Wow6432Node\" : "";
            string key = "SOFTWARE\\" + wow6432Node + @"Microsoft\Windows\CurrentVersion\Uninstall\{1EC65D1D-3911-4F7D-8B6A-63C69EDBFC6E}";
            return SystemAccess.CheckRegistryKeyExists(Registry.LocalMachine, key);
        }

        public override string ToString()
        {
            // Subclasses that call base.ToString, such as Flight Sim World, therefore show their
            // Id.
            return Id;
        }

        public abstract string MainExecutableFilename { get; }

        public abstract string SoundAtcRelativePath { get; }

        public abstract GvpContentIdentifier GvpContentIdentifier { get; }

        public abstract IEnumerable<string> GetMainConfigPaths();

        public abstract string GetSceneryCfgPath(string flightSimulatorRootFolder);

        public abstract Type GvpGeneratorType { get; }
    }
}
