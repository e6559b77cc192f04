/*
 * Runs the library's main steps once against an installation folder given on the command line and
 * prints each result. It lays out an installation in an existing folder that lacks fsx.exe, reads
 * the installation and loads the first data storage. It then switches the storage's ATC
 * phraseology to ICAO, saves and reloads it, generates a voice pack into Generated.gvp in that
 * folder, and lists the identifiers the monitor reports for the installed aircraft. Later steps
 * use the installation and storage set up by earlier ones, and any exception ends the run with
 * exit code 1.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.Gvp.GvpGenerators;
using Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances;
using Jaltavia.EditVoicepack.Stubs.FlightSimulator;

namespace Jaltavia.EditVoicepack.Example
{
    /// <summary>
    /// Does what a caller of the library does, on the stand-in FSX installation, and prints what
    /// came back: mono Jaltavia.EditVoicepack.Example.exe FOLDER [TEMPO].
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Without a folder argument the program prints its usage and exits with 2, which keeps
            // it apart from the 1 used for errors during the run.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: mono Jaltavia.EditVoicepack.Example.exe FOLDER [TEMPO]");
                return 2;
            }

            try
            {
                string folder = args[0];
                // The tempo is parsed with the invariant culture, so 1.5 reads the same under any
                // locale. Without a second argument it is 1.25, and text that is not a number
                // throws and ends the run with 1.
                float tempo = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 1.25f;

                // 1. The installation: the library reads the folder, and refuses one that does not
                // exist; an empty folder gets the stand-in installation first.
                if (Directory.Exists(folder) && !File.Exists(Path.Combine(folder, "fsx.exe")))
                {
                    StandInInstallation.LayOut(folder);
                    Console.WriteLine("1. Laid out the stand-in FSX installation in " + folder);
                }
                FlightSimInfo installation = new FlightSimInfo(folder, false);
                Console.WriteLine("1. Installations found: " + FlightSimInfo.GetDisplayString(60, FlightSimInfo.GetFlightSimulatorInstances()));
                foreach (FlightSimInfo info in FlightSimInfo.GetFlightSimulatorInstances())
                {
                    Console.WriteLine("   " + info.FlightSimulatorDefinition.FullTitle + " in " + info.FlightSimulatorFolder);
                }

                // 2. The data storages, one per voice pack.
                DataStorage storage = LoadStorages().First();
                Console.WriteLine("2. " + storage.Title + ": " + storage.GvpHandler.Identifiers.Count + " voice pack identifiers");
                foreach (Group group in storage.Descendents)
                {
                    Console.WriteLine("   group " + group.Title + (group.IsIncluded ? " (included)" : " (excluded)"));
                }
                foreach (Modification modification in storage.GetAppliedModifications(false))
                {
                    Console.WriteLine("   applied " + modification.FullIdentifier + ": " + modification.Phrase);
                }

                // 3. The ATC phraseology; a second run finds it saved as ICAO already.
                Console.WriteLine("3. ATC phraseology " + storage.AtcPhraseology + ", switching to ICAO");
                storage.AtcPhraseology = AtcPhraseologyVariant.Icao;
                Console.WriteLine("   ICAO group " + (storage.GetSpecialGroup(SpecialGroupType.IcaoPhraseology).IsIncluded ? "included" : "excluded")
                    + ", FAA group " + (storage.GetSpecialGroup(SpecialGroupType.FaaPhraseology).IsIncluded ? "included" : "excluded"));

                // 4. Save as an unlicensed copy, then load again.
                new FileDataMapper().Save(storage, false, false);
                // Loading again drops the object that was changed and saved, so the phraseology
                // printed next comes from what the save wrote.
                storage = LoadStorages().First();
                Console.WriteLine("4. Saved and loaded again: ATC phraseology " + storage.AtcPhraseology);

                // 5. The voice pack, by the generator the simulator's definition names.
                string generated = Path.Combine(folder, "Generated.gvp");
                // The definition supplies the generator's type, which is created through a
                // constructor taking a CancelationRequester. A type without such a constructor, or
                // one not derived from GvpGenerator, throws here.
                GvpGenerator generator = (GvpGenerator)Activator.CreateInstance(installation.FlightSimulatorDefinition.GvpGeneratorType, CancelationRequester.None);
                generator.Generate(storage, generated, tempo, 0);
                // The file's length is read after Generate returns, so a missing output file
                // throws and ends the run with 1.
                Console.WriteLine("5. Generated at tempo " + tempo.ToString(CultureInfo.InvariantCulture) + ": " + generated + ", " + new FileInfo(generated).Length + " bytes");

                // 6. The identifiers the installed aircraft need.
                FlightSimMonitor monitor = FlightSimMonitor.Instance;
                // Polls every 100 ms while the monitor is still loading aircraft configuration
                // files or has reported no identifiers, and gives up after 100 rounds, about 10
                // seconds. The list is then printed as it stands, even if empty.
                for (int wait = 0; wait < 100 && (monitor.IsLoadingAircraftCfgFiles || monitor.RequiredGvpIdentifiers.Count() == 0); wait++)
                {
                    Thread.Sleep(100);
                }
                Console.WriteLine("6. Identifiers the installed aircraft need:");
                foreach (RequiredGvpIdentifier required in monitor.RequiredGvpIdentifiers)
                {
                    Console.WriteLine("   " + required.GvpIdentifier);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Each call creates the storages anew and prints progress, so a fraction of 0.5 shows as
        /// 50 %. Callers take the first storage, and an empty result makes First throw, which ends
        /// the run with 1.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<DataStorage> LoadStorages()
        {
            return DataStorage.CreateDataStorages(
                DataStorageLoadType.ForUserInterface,
                0,
                storages => Console.WriteLine("   available: " + storages.Count() + " storage(s)"),
                (description, fraction) => Console.WriteLine("   " + description + " " + fraction.ToString("P0", CultureInfo.InvariantCulture)));
        }
    }
}
