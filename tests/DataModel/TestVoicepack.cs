using System;
using System.IO;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.Stubs.FlightSimulator;

namespace Jaltavia.EditVoicepack.Tests.DataModel
{
    /// <summary>
    /// Storages over a small FSX voice pack: voices "Male 1" and "Male 2"; "AIRLINE FOO" with one
    /// variation of 1000 samples, the demo sound "DEMO 1" with two variations of 500 samples.
    /// </summary>
    internal static class TestVoicepack
    {
        /// <summary>
        /// The voice pack is written once per test run and removed when the run ends.
        /// </summary>
        private static readonly string GvpPath = WriteVoicepack();

        public static DataStorage CreateStorage()
        {
            return new DataStorage(new GvpHandler(GvpPath, GvpContentIdentifier.Fsx));
        }

        /// <summary>
        /// A Phrase modification with one segment of the given voice pack identifier for voice 0.
        /// </summary>
        public static Modification NewModification(DataStorage storage, string identifier, int sampleEnd = 100)
        {
            var modification = new Modification(ModificationType.Phrase, identifier, storage, GvpContentIdentifier.Fsx) { Phrase = "Phrase of " + identifier };
            modification.GetSoundSegments(0).Add(new SoundSegment("AIRLINE FOO", 0, null) { SampleEnd = sampleEnd });
            return modification;
        }

        private static string WriteVoicepack()
        {
            string path = Path.Combine(Path.GetTempPath(), "evp-test-" + Guid.NewGuid().ToString("N") + ".gvp");
            var writer = new GvpFileWriter("Male 1", "Male 2");
            writer.AddIdentifier(1, "AIRLINE FOO", Variation("Foo", 1000));
            writer.AddIdentifier(2, "DEMO 1", Variation("Demo one", 500), Variation("Demo one again", 500));
            writer.Save(path);
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => File.Delete(path);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => File.Delete(path);
            return path;
        }

        private static GvpSound[] Variation(string phrase, int length)
        {
            return new[] { new GvpSound(GvpFileWriter.Tone(length, 440), phrase), new GvpSound(GvpFileWriter.Tone(length, 220), phrase) };
        }
    }
}
