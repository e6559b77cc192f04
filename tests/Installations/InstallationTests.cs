using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.Exceptions;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.Stubs.FlightSimulator;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.Installations
{
    /// <summary>
    /// Each test starts without the machine's data folder, so the factory data file is loaded.
    /// </summary>
    [Collection("Machine state")]
    public class InstallationTests : IDisposable
    {
        /// <summary>
        /// Machine-wide folder shared by every test in the "Machine state" collection; xUnit runs
        /// tests of one collection one at a time, so they do not race on it.
        /// </summary>
        private static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EditVoicepackX");

        /// <summary>
        /// Progress descriptions in the order the load reports them. The callbacks wait on indexes
        /// 2 and 4, and the order assertion relies on this order, so it must match the loader's.
        /// </summary>
        private static readonly string[] Stages =
        {
            "Initializing", "Loading flight simulator ATC voice files...", "Loading EditVoicepack data files...",
            "Loading 3rd party ATC modifications...", "Downloading updates..."
        };

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so calling Dispose
        /// here also removes a folder left by an earlier run.
        /// </summary>
        public InstallationTests()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            if (Directory.Exists(DataFolder))
            {
                Directory.Delete(DataFolder, true);
            }
        }

        [Fact]
        public void OneStorageComesBackWithTheVoicepackAndTheFactoryGroups()
        {
            using (var installation = new TemporaryInstallation())
            {
                // Reloaded so the instance list holds the temporary installation and not what an
                // earlier test left.
                FlightSimInfo.ReloadFlightSimulatorInstances();
                var progress = new List<string>();
                var fractions = new List<double>();
                int available = 0;
                DataStorage ended = null;

                // The update download waits until the stage before it has been reported, so each
                // stage lasts long enough to be seen; the download itself lasts several reports.
                List<DataStorage> storages = DataStorage.CreateDataStorages(
                    DataStorageLoadType.ForUserInterface,
                    0,
                    list => available++,
                    (description, fraction) => { lock (progress) { progress.Add(description); fractions.Add(fraction); } },
                    (contentIdentifier, partitionKey) => WaitFor(progress, Stages[2], Task.FromResult(contentIdentifier)),
                    (result, storage) => { Thread.Sleep(300); ended = WaitFor(progress, Stages[4], storage); }).ToList();

                DataStorage fsx = Assert.Single(storages);
                Assert.Equal(GvpContentIdentifier.Fsx, fsx.GvpContentIdentifier);
                Assert.Equal(new[] { "AC_MODEL C172", "AIRLINE SKYWAY", "ATC_NAME CESSNA", "CLEARED_TO_LAND", "DEMO WELCOME" },
                    fsx.GvpHandler.Identifiers.Select(identifier => identifier.Text).OrderBy(text => text, StringComparer.Ordinal));
                Assert.Equal(new[] { "ICAO phraseology", "FAA phraseology" }, fsx.Groups.Select(group => group.Title));
                // The availability callback fires once, for the one storage list.
                Assert.Equal(1, available);
                Assert.Same(fsx, ended);
                Assert.Contains(Stages[2], progress);
                Assert.Contains(Stages[4], progress);
                // A description missing from Stages sorts as index -1, so this passes only if it
                // came before every known stage.
                Assert.Equal(progress.OrderBy(description => Array.IndexOf(Stages, description)), progress);
                // Each stage is reported once, and the fraction only goes up.
                Assert.Equal(fractions.Distinct().OrderBy(fraction => fraction), fractions);

                // Once the voice pack is renamed, as applying one does, the storage finds it again.
                string gvp = installation.PathOf("Sound", "ATC", "USEnglishBig.gvp");
                File.Move(gvp, Path.ChangeExtension(gvp, ".evpOrg"));
                fsx.UpdateGvpHandlerPath();
                // The handler's path may use backslashes; they are turned into '/' to match the
                // path built here.
                Assert.Equal(Path.ChangeExtension(gvp, ".evpOrg"), fsx.GvpHandler.FileName.Replace('\\', '/'));
            }
        }

        [Fact]
        public void PackagesComeFromThePreDiscoveredPathsOrFromTheInstallationScan()
        {
            using (var installation = new TemporaryInstallation())
            {
                FlightSimInfo.ReloadFlightSimulatorInstances();
                string package = installation.PathOf("Addon Scenery", "ATC Modifications", "unsigned.evppck");
                Directory.CreateDirectory(Path.GetDirectoryName(package));
                File.WriteAllText(package, "<evp:modifications xmlns:evp=\"http://www.editvoicepack.com/EditVoicepack/DataFile/1\"><evp:modification /></evp:modifications>");
                string preDiscovered = installation.PathOf("preDiscovered.xml");
                File.WriteAllText(preDiscovered, "<EvpThirdPartyMods xmlns=\"http://www.editvoicepack.com/EditVoicepack/ThirdPartyMods/1\">"
                    + "<DataStorage gvpContentIdentifier=\"Fsw\"><ThirdPartyMod path=\"" + package + "\" /></DataStorage></EvpThirdPartyMods>");

                // Without a pre-discovered list, the installation scan reads the package written
                // above and fails; the exception carries its path and the scan log.
                var error = Assert.Throws<ScanFlightSimulatorInstallationException>(() => DataStorage.CreateDataStorages(DataStorageLoadType.ForUserInterface, 0));
                // The failed load leaves later loads without a requester of their caller uncanceled.
                DataStorage fsx = DataStorage.CreateDataStorages(DataStorageLoadType.ForUserInterface, 0, preDiscoveredThirdPartyModificationPathsXmlFilePath: preDiscovered).Single();
                // A requester canceled before the call makes the load throw instead of returning
                // storages.
                var canceled = new CancelationRequester();
                canceled.RequestCancelation();
                Assert.Throws<OperationCanceledException>(() => DataStorage.CreateDataStorages(DataStorageLoadType.ForUserInterface, 0, cancelationRequester: canceled));

                // The pre-discovered file lists the package under Fsw, so the Fsx storage gets no
                // third-party developers from it.
                Assert.Empty(fsx.ThirdPartyDevelopers);
                Assert.Equal(package, error.Paths.First());
                Assert.Contains("File: " + package, error.Log);
            }
        }

        [Fact]
        public void TheScanFindsPackagesInSceneriesAircraftTheirTexturesAndAtcModifications()
        {
            using (var installation = new TemporaryInstallation())
            {
                // Listed in the order the scan yields them: the assertion below compares position
                // by position.
                string[] packages =
                {
                    installation.PathOf("Addon Scenery", "ATC Modifications", "a.evppck"),
                    installation.PathOf("Addon Scenery", "Scenery", "b.evppck"),
                    installation.PathOf("SimObjects", "Airplanes", "Stand-in Jet", "c.evppck"),
                    installation.PathOf("SimObjects", "Airplanes", "Stand-in Jet", "Texture.Skyway", "d.evppck"),
                    installation.PathOf("ATC Modifications", "Airport", "e.evppck"),
                };
                foreach (string package in packages)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(package));
                    // Empty files are enough, because only the found paths are compared.
                    File.WriteAllText(package, string.Empty);
                }

                var stack = new Stack<string>();
                List<string> found = new FlightSimInfo(installation.Folder).ThirdPartyModificationFiles(new StringBuilder(), stack, CancelationRequester.None).ToList();

                // The SimObjects paths come lower-cased, as the code reads them.
                Assert.Equal(packages, found.Select(path => path.Replace('\\', '/')), StringComparer.OrdinalIgnoreCase);
                // Each folder the scan pushes on the stack is popped again before it returns.
                Assert.Empty(stack);
            }
        }

        [Fact]
        public void DetectionTellsFsxFromTheSteamEditionAndPrepar3D()
        {
            using (var installation = new TemporaryInstallation())
            {
                Assert.Equal("FSX", FlightSimulatorDefinition.GetDefinition(installation.Folder, true).Id);
                File.WriteAllBytes(installation.PathOf("FSXSEConfig.exe"), new byte[0]);
                Assert.Equal("FSXSE", FlightSimulatorDefinition.GetDefinition(installation.Folder, true).Id);
                File.WriteAllBytes(installation.PathOf("Prepar3D.exe"), new byte[0]);
                // With Prepar3D.exe present as well, no definition matches. Passing false returns
                // null; passing true throws with a report naming the unmet condition.
                Assert.Null(FlightSimulatorDefinition.GetDefinition(installation.Folder, false));
                var error = Assert.Throws<NoFlightSimulatorDetectedException>(() => FlightSimulatorDefinition.GetDefinition(installation.Folder, true));
                Assert.Contains("[Condition not met] Prepar3D.EXE should not be at", error.Report);
            }
        }

        [Fact]
        public void TheOriginalVoicepackIsTheEvpOrgBackupThenAnOrbxBackupThenTheDefaultFile()
        {
            using (var installation = new TemporaryInstallation())
            {
                var info = new FlightSimInfo(installation.Folder);
                Assert.Equal("USEnglishBig.gvp", Path.GetFileName(info.CurrentOriginalGvpFullPath));
                // Each backup written here outranks those already present: .evpOrg over .evp, .evp
                // over .gvp.BAK, and .gvp.BAK over the default file. Updated(false) is called
                // before each check so the new file is taken into account.
                foreach (var (backup, fromOrbx) in new[] { ("USEnglishBig.gvp.BAK", true), ("USEnglishBig.evp", true), ("USEnglishBig.evpOrg", false) })
                {
                    File.WriteAllBytes(installation.PathOf("Sound", "ATC", backup), new byte[0]);
                    info.Updated(false);
                    Assert.Equal(backup, Path.GetFileName(info.CurrentOriginalGvpFullPath));
                    Assert.Equal(fromOrbx, info.LoadedFromOrbx);
                }
            }
        }

        [Fact]
        public void TheDefaultInstanceIsTheSelectedLinkedInstallation()
        {
            using (var installation = new TemporaryInstallation())
            {
                string linked = installation.PathOf("Linked");
                Directory.CreateDirectory(Path.Combine(linked, "Sound", "ATC"));
                // An fsx.exe makes the linked folder a detectable installation.
                File.WriteAllBytes(Path.Combine(linked, "fsx.exe"), new byte[0]);
                FlightSimInfo.ReloadFlightSimulatorInstances();
                FlightSimInfo detected = Assert.Single(FlightSimInfo.GetDefaultInstances());
                Assert.Equal(installation.Folder, detected.FlightSimulatorFolder);
                Assert.True(detected.IsAutoDetected && detected.IsSelected);

                FileDataMapper.SetLinkedFlightSimulatorPaths(new[] { linked });
                // Setting linked paths only flags a reload; the instance list changes at the next
                // ReloadFlightSimulatorInstances.
                Assert.True(FlightSimInfo.IsReloadRequired);
                FlightSimInfo.ReloadFlightSimulatorInstances();

                Assert.False(FlightSimInfo.IsReloadRequired);
                Assert.Equal(2, FlightSimInfo.GetFlightSimulatorInstances().Count);
                // The selected linked instance, not the auto-detected one, is the default for Fsx.
                FlightSimInfo fsx = FlightSimInfo.GetDefaultInstance(GvpContentIdentifier.Fsx);
                Assert.Equal(linked, fsx.FlightSimulatorFolder);
                Assert.False(fsx.IsAutoDetected);
                // With no Fsw instance the lookup throws; Assert.Throws requires exactly
                // System.Exception, not a subclass.
                Assert.Throws<Exception>(() => FlightSimInfo.GetDefaultInstance(GvpContentIdentifier.Fsw));
            }
        }

        [Fact]
        public void TheAppliedVoicepackIsToldFromTheFileNames()
        {
            using (var installation = new TemporaryInstallation())
            {
                var info = new FlightSimInfo(installation.Folder);
                Assert.Equal(AppliedEditVoicepack.None, info.GetAppliedEditVoicepack(GvpContentIdentifier.Fsx));
                foreach (var (prefix, applied) in new[] { ("EVP_L_", AppliedEditVoicepack.Licensed), ("EVP_E_", AppliedEditVoicepack.Evaluation), ("EVP_A_", AppliedEditVoicepack.ApiOnly) })
                {
                    // Each prefixed file is deleted again before the next one, so only one is
                    // present at a time.
                    string file = installation.PathOf("Sound", "ATC", prefix + "FSX_1.gvp");
                    File.WriteAllBytes(file, new byte[0]);
                    Assert.Equal(applied, info.GetAppliedEditVoicepack(GvpContentIdentifier.Fsx));
                    File.Delete(file);
                }

                // For the older voice set, a default voice pack written by the generator counts as legacy.
                Assert.Equal(AppliedEditVoicepack.None, info.GetAppliedEditVoicepack(GvpContentIdentifier.X_FSX));
                // GeneratorMark makes the saved default voice pack count as written by the
                // generator.
                new GvpFileWriter(StandInInstallation.Voices) { GeneratorMark = true }.Save(installation.PathOf("Sound", "ATC", "USEnglishBig.gvp"));
                Assert.Equal(AppliedEditVoicepack.Legacy, info.GetAppliedEditVoicepack(GvpContentIdentifier.X_FSX));
            }
        }

        [Fact]
        public void AWritableInstallationNeedsNoElevationAndARunningFsxProcessIsSeen()
        {
            using (var installation = new TemporaryInstallation())
            {
                var info = new FlightSimInfo(installation.Folder);
                // The temporary installation is writable by the test user, so no elevation is
                // needed.
                Assert.False(info.IsProcessElevationRequired(true));
                Assert.Equal(new[] { "USEnglishBig.gvp" }, Directory.GetFiles(installation.PathOf("Sound", "ATC")).Select(Path.GetFileName));
                Assert.False(File.Exists(installation.PathOf("Airlines.cfg")));

                Assert.False(info.IsRunning);
                // Needs /bin/sleep, so this test runs only where that file exists. The copy gives
                // the running process the file name fsx.
                File.Copy("/bin/sleep", installation.PathOf("fsx"));
                using (Process fsx = Process.Start(installation.PathOf("fsx"), "60"))
                {
                    try
                    {
                        // Detection can lag behind the start, so this polls for up to 10 seconds.
                        Assert.True(SpinWait.SpinUntil(() => info.IsRunning, TimeSpan.FromSeconds(10)));
                    }
                    finally
                    {
                        // Killed in finally so a failed assertion leaves no process running for up
                        // to 60 seconds.
                        fsx.Kill();
                        fsx.WaitForExit();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the result even after a 20-second timeout without the description; the later
        /// assertions then catch it. The lock matches the one in the progress callback, which runs
        /// on other threads.
        /// </summary>
        private static T WaitFor<T>(List<string> progress, string description, T result)
        {
            SpinWait.SpinUntil(() => { lock (progress) return progress.Contains(description); }, TimeSpan.FromSeconds(20));
            return result;
        }
    }
}
