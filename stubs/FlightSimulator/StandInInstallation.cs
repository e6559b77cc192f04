// Stand-in for an installed Microsoft Flight Simulator X (the simulator is not available here):
// lays out the files and the registry value that this code reads from an installation.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Jaltavia.EditVoicepack.Stubs.FlightSimulator
{
    /// <summary>
    /// An FSX installation in a folder: fsx.exe, the voice pack, two aircraft (one with two
    /// liveries) and an add-on scenery folder; FSX.CFG and SCENERY.CFG where FSX keeps them (the
    /// roaming and the machine-wide application data folders); and the SetupPath value that tells
    /// where FSX is installed.
    /// </summary>
    public static class StandInInstallation
    {
        public static readonly string[] Voices = { "Male 1", "Male 2" };

        /// <summary>
        /// The voice pack's demo sound: its name starts with "DEMO ".
        /// </summary>
        public const string DemoSoundIdentifier = "DEMO WELCOME";

        /// <summary>
        /// FSX is a 32-bit program, so a 64-bit Windows keeps its key under Wow6432Node.
        /// </summary>
        public static string SetupKeyPath =>
            (Environment.Is64BitOperatingSystem ? @"SOFTWARE\Wow6432Node\" : @"SOFTWARE\") + @"Microsoft\Microsoft Games\Flight Simulator\10.0";

        public static string FsxCfgPath => ConfigPath(Environment.SpecialFolder.ApplicationData, "FSX.CFG");

        public static string SceneryCfgPath => ConfigPath(Environment.SpecialFolder.CommonApplicationData, "SCENERY.CFG");

        public static void LayOut(string folder)
        {
            folder = Path.GetFullPath(folder);
            string soundAtc = Path.Combine(folder, "Sound", "ATC");
            Directory.CreateDirectory(soundAtc);
            File.WriteAllBytes(Path.Combine(folder, "fsx.exe"), new byte[0]);
            VoicePack().Save(Path.Combine(soundAtc, "USEnglishBig.gvp"));

            WriteAircraft(folder, "Stand-in Jet",
                "[General]\r\natc_type=Boeing\r\natc_model=B737\r\n\r\n" +
                "[fltsim.0]\r\ntitle=Stand-in Jet Skyway\r\ntexture=Skyway\r\natc_airline=Skyway\r\natc_flight_number=101\r\n\r\n" +
                "[fltsim.1]\r\ntitle=Stand-in Jet Jetstream\r\ntexture=Jetstream\r\natc_airline=Jetstream\r\natc_flight_number=202\r\n");
            Directory.CreateDirectory(Path.Combine(folder, "SimObjects", "Airplanes", "Stand-in Jet", "Texture.Skyway"));
            Directory.CreateDirectory(Path.Combine(folder, "SimObjects", "Airplanes", "Stand-in Jet", "Texture.Jetstream"));
            WriteAircraft(folder, "Stand-in Cessna",
                "[General]\r\natc_type=Cessna\r\natc_model=C172\r\n\r\n[fltsim.0]\r\ntitle=Stand-in Cessna\r\natc_id=N172SI\r\n");
            Directory.CreateDirectory(Path.Combine(folder, "Addon Scenery", "Scenery"));
            Directory.CreateDirectory(Path.Combine(folder, "Addon Scenery", "Texture"));

            // FSX writes the paths with the separator of its platform.
            WriteText(FsxCfgPath, "[Main]\r\nUser Objects=Airplane\r\nSimObjectPaths.0=" + Path.Combine("SimObjects", "Airplanes") + "\r\n");
            WriteText(SceneryCfgPath,
                "[General]\r\nTitle=FS World Scenery\r\n\r\n[Area.001]\r\nTitle=Addon Scenery\r\nLocal=Addon Scenery\r\nLayer=1\r\nActive=TRUE\r\n");

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SetupKeyPath))
            {
                key.SetValue("SetupPath", folder);
            }
        }

        /// <summary>
        /// A few identifiers in both voices, each voice a short tone of its own; a phrase may
        /// hold {markers}.
        /// </summary>
        private static GvpFileWriter VoicePack()
        {
            var writer = new GvpFileWriter(Voices);
            writer.AddIdentifier(1, "ATC_NAME CESSNA", Spoken(440, "Cessna"));
            writer.AddIdentifier(2, "AC_MODEL C172", Spoken(494, "Skyhawk"));
            writer.AddIdentifier(3, "AIRLINE SKYWAY", Spoken(523, "Skyway"));
            writer.AddIdentifier(4, "CLEARED_TO_LAND",
                Spoken(587, "{CALLSIGN}, runway {RUNWAY}, cleared to land"),
                Spoken(659, "{CALLSIGN}, cleared to land runway {RUNWAY}"));
            writer.AddIdentifier(5, DemoSoundIdentifier, Spoken(698, "This is a demo sound"));
            return writer;
        }

        private static GvpSound[] Spoken(double frequency, string phrase)
        {
            return Voices.Select((voice, index) => new GvpSound(GvpFileWriter.Tone(GvpFileWriter.SampleRate / 10, frequency * (index + 1)), phrase)).ToArray();
        }

        private static void WriteAircraft(string folder, string name, string aircraftCfg)
        {
            WriteText(Path.Combine(folder, "SimObjects", "Airplanes", name, "aircraft.cfg"), aircraftCfg);
        }

        private static string ConfigPath(Environment.SpecialFolder specialFolder, string fileName)
        {
            return Path.Combine(Environment.GetFolderPath(specialFolder), "Microsoft", "FSX", fileName);
        }

        private static void WriteText(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
    }
}
