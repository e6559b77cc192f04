/*
 * Tests for simulator detection from a folder's contents, for the file dialog filter, and for
 * display strings and the installation list. Folder builds fake simulator folders under a
 * temporary root that Dispose deletes. An executable is either an empty file or a copy of the
 * definitions assembly with its major file version patched, so each definition's checks can be met
 * or missed on purpose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel.Exceptions;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.DomainModel
{
    /// <summary>
    /// Simulator folders are made in a temporary folder with the files the definitions look for.
    /// </summary>
    [Collection("Machine state")]
    public class FlightSimulatorDefinitionTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test and calls Dispose after it, so each test gets
        /// its own root folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "fsdef-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(this.root))
            {
                Directory.Delete(this.root, true);
            }
        }

        /// <summary>
        /// Makes a folder with Sound/ATC and the given files; "Prepar3D.exe:4" is a copy of a real
        /// assembly whose file version is given major part 4.
        /// </summary>
        private string Folder(string name, params string[] files)
        {
            // Every folder gets Sound/ATC; the folder for the missing-sound case is made
            // separately without it.
            string folder = Path.Combine(this.root, name);
            Directory.CreateDirectory(Path.Combine(folder, "Sound", "ATC"));
            foreach (string file in files)
            {
                string[] parts = file.Split(':');
                string path = Path.Combine(folder, parts[0]);
                if (parts.Length == 1)
                {
                    // An empty file is enough where only its presence is checked.
                    File.WriteAllText(path, "");
                    continue;
                }
                // The definitions assembly is copied because it is a real PE file that carries a
                // version resource.
                byte[] pe = File.ReadAllBytes(typeof(FlightSimulatorDefinition).Assembly.Location);
                // VS_FIXEDFILEINFO: the signature 0xFEEF04BD, the structure version, then the
                // file version's high word pair, whose upper word is the major part.
                int at = Enumerable.Range(0, pe.Length - 4)
                    .First(i => pe[i] == 0xBD && pe[i + 1] == 0x04 && pe[i + 2] == 0xEF && pe[i + 3] == 0xFE) + 8;
                pe[at + 2] = byte.Parse(parts[1]);
                pe[at + 3] = 0;
                File.WriteAllBytes(path, pe);
            }
            return folder;
        }

        [Fact]
        public void Prepar3DIsToldByTheMajorFileVersionOfItsExecutable()
        {
            // Major version 1 gives "P3D"; each later version n gives "P3Dv" followed by n.
            var expected = new Dictionary<string, string>
            {
                { Folder("p3d1", "Prepar3D.exe:1"), "P3D" },
                { Folder("p3d2", "Prepar3D.exe:2"), "P3Dv2" },
                { Folder("p3d3", "Prepar3D.exe:3"), "P3Dv3" },
                { Folder("p3d4", "Prepar3D.exe:4"), "P3Dv4" },
                { Folder("p3d5", "Prepar3D.exe:5"), "P3Dv5" },
                { Folder("p3d6", "Prepar3D.exe:6"), "P3Dv6" },
            };

            foreach (var pair in expected)
            {
                // true asks for an exception when no simulator matches; false returns null
                // instead.
                Assert.Equal(pair.Value, FlightSimulatorDefinition.GetDefinition(pair.Key, true).Id);
            }
        }

        [Fact]
        public void AFolderWithNoSimulatorGivesNullOrAnExceptionWithTheReport()
        {
            // An empty Prepar3D.exe has no version resource, so its major version reads as 0.
            string unversioned = Folder("unversioned", "Prepar3D.exe");
            string noSound = Path.Combine(this.root, "nosound");
            Directory.CreateDirectory(noSound);
            File.WriteAllText(Path.Combine(noSound, "fsx.exe"), "");

            // fsx.exe alone is not enough without Sound/ATC.
            Assert.Null(FlightSimulatorDefinition.GetDefinition(noSound, false));
            var exception = Assert.Throws<NoFlightSimulatorDetectedException>(() => FlightSimulatorDefinition.GetDefinition(unversioned, true));

            Assert.Equal(unversioned, exception.FsRootPath);
            // The report is part of the message and has an entry for each supported simulator.
            Assert.Contains(exception.Report, exception.Message);
            foreach (var definition in FlightSimulatorDefinition.SupportedFlightSimulators)
            {
                Assert.Contains("* " + definition.FullTitle, exception.Report);
                Assert.Contains("One or more conditions not met. " + definition.FullTitle, exception.Report);
            }
            Assert.Contains("[Condition not met] Prepar3D should have major file version 6, got major version 0.", exception.Report);
            Assert.Contains("[Condition not met] FSX.EXE should be at: ", exception.Report);
        }

        [Fact]
        public void TheDefaultFilterIndexPointsAtAllSupportedSimulators()
        {
            // The filter alternates description and patterns. The default index starts at 1, so
            // entry n has its description at 2n-2 and its patterns at 2n-1; with index 3 these are
            // parts[4] and parts[5].
            string[] parts = FlightSimulatorDefinition.OpenFileDialogFilter.Split('|');
            int index = FlightSimulatorDefinition.OpenFileDialogFilterDefaultIndex;
            bool withFs2004 = FlightSimulatorDefinition.SupportedFlightSimulators.Any(d => d is FlightSimulator2004Definition);

            Assert.Equal(withFs2004 ? 4 : 3, index);
            Assert.Equal("All supported Flight Simulators", parts[2 * index - 2]);
            // The combined entry's patterns are the same set as the patterns of all the entries
            // before it.
            Assert.Equal(
                parts.Where((part, i) => i % 2 == 1 && i < 2 * index - 2).OrderBy(p => p),
                parts[2 * index - 1].Split(';').OrderBy(p => p));
        }

        [Fact]
        public void TheDisplayStringFallsBackToShorterTitlesAndThenToAnAmpersand()
        {
            var fsx = new FlightSimInfo(Folder("fsx", "fsx.exe"));
            var fsxAgain = new FlightSimInfo(Folder("fsx2", "fsx.exe"));
            // FSXSEConfig.exe next to fsx.exe makes the folder FSX: SE instead of FSX.
            var fsxse = new FlightSimInfo(Folder("fsxse", "fsx.exe", "FSXSEConfig.exe"));
            var p3d = new FlightSimInfo(Folder("p3d4", "Prepar3D.exe:4"));
            var all = new[] { fsx, fsxAgain, fsxse, p3d };
            string medium = "Flight Simulator X, Flight Simulator X: SE and Prepar3D v4";

            // Two FSX installs are named once, and the full title fits in 30.
            Assert.Equal("Microsoft Flight Simulator X", FlightSimInfo.GetDisplayString(30, new[] { fsx, fsxAgain }));
            Assert.Equal(medium, FlightSimInfo.GetDisplayString(medium.Length, all));
            // One character short of the medium form falls back to short ids. At 10, even the
            // short form with "and" does not fit, so "&" is used, and the result still runs past
            // 10.
            Assert.Equal("FSX, FSX:SE and P3Dv4", FlightSimInfo.GetDisplayString(medium.Length - 1, all));
            Assert.Equal("FSX, FSX:SE & P3Dv4", FlightSimInfo.GetDisplayString(10, all));
        }

        [Fact]
        public void TheInstallationListRefusesAFolderItHoldsElsewhere()
        {
            string fsxFolder = Folder("fsx", "fsx.exe");
            var fsx = new FlightSimInfo(fsxFolder);
            var p3d = new FlightSimInfo(Folder("p3d4", "Prepar3D.exe:4"));
            var other = new FlightSimInfo(Folder("other", "fsx.exe"));
            var list = new FlightSimInfoCollection { fsx, p3d };

            // The same folder is refused at any other place in the list, whether through Add,
            // Insert or the indexer.
            Assert.Throws<Exception>(() => list.Add(new FlightSimInfo(fsxFolder)));
            Assert.Throws<Exception>(() => list.Insert(0, new FlightSimInfo(fsxFolder)));
            Assert.Throws<Exception>(() => list[1] = new FlightSimInfo(fsxFolder));
            // Replacing the entry that already holds this folder is accepted.
            list[0] = new FlightSimInfo(fsxFolder);
            list[1] = other;

            Assert.Equal(new[] { fsx, other }, list);
        }
    }
}
