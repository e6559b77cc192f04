using System;
using System.IO;
using System.Linq;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.Stubs.FlightSimulator;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.Gvp
{
    public class GvpHandlerTests : IDisposable
    {
        private readonly string path = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(this.path);
        }

        private static GvpFileWriter Writer()
        {
            short[] tone = GvpFileWriter.Tone(100, 440);
            var writer = new GvpFileWriter("Male 1", "Male 2");
            writer.AddIdentifier(7, "Cleared_To_Land",
                new[] { new GvpSound(tone, "Zürich tower, cleared to land {RUNWAY}", "cleared {RUNWAY}"), new GvpSound((short[])tone.Clone(), "cleared to land") },
                new[] { new GvpSound(GvpFileWriter.Tone(150, 880), "land {RUNWAY}, wind {WIND}"), new GvpSound(null, "no sound") });
            writer.AddIdentifier(3, "TAXI", new[] { new GvpSound(tone, "taxi"), new GvpSound(tone, "taxi") });
            writer.AddAlias(7, "CLEARED_LAND");
            return writer;
        }

        [Fact]
        public void ReadsIdentifiersVariationsPhrasesAndSounds()
        {
            Writer().Save(this.path);

            var handler = new GvpHandler(this.path, GvpContentIdentifier.Fsx);

            Assert.Equal(new[] { "Male 1", "Male 2" }, handler.Voices);
            Assert.Equal(2, handler.Identifiers.Count);
            Assert.Equal(new[] { "Cleared_To_Land", "TAXI", "CLEARED_LAND" }, handler.Identifiers.LoadedIdentifierTextsInOrder);
            GvpIdentifier cleared = handler.Identifiers["cleared_land"];
            Assert.Same(handler.Identifiers[7], cleared);
            Assert.Equal("CLEARED_TO_LAND", cleared.Text);
            Assert.Equal(2, cleared.Count);
            Assert.Equal("taxi", handler.Identifiers[3][0][1].Phrase);

            GvpSoundAndPhrase first = cleared[0][0];
            Assert.Equal(new[] { "Zürich tower, cleared to land {RUNWAY}", "cleared {RUNWAY}" }, first.Phrases);
            Assert.Equal(new[] { "RUNWAY", "WIND" }, cleared[1][0].PhraseMarkers);
            Assert.Empty(cleared[0][1].PhraseMarkers);
            Assert.Equal(100u, first.GetWaveFile().SampleLength);
            Assert.Equal(150u, cleared[1][0].GetWaveFile().SampleLength);

            // Equal audio at another offset hashes the same; other audio does not.
            Assert.NotEqual(first.SoundOffset, cleared[0][1].SoundOffset);
            Assert.Equal(first.WaveFileHash, cleared[0][1].WaveFileHash);
            Assert.NotEqual(first.WaveFileHash, cleared[1][0].WaveFileHash);

            GvpSoundAndPhrase silent = cleared[1][1];
            Assert.Equal(0u, silent.SoundOffset);
            Assert.Null(silent.GetWaveFile());
            Assert.Null(silent.WaveFileHash);
        }

        [Fact]
        public void RejectsVariationsOutOfOrderAndOffsetsWithoutRiff()
        {
            GvpFileWriter writer = Writer();
            writer.VariationNumber = (id, index) => (uint)(1 - index);
            writer.Save(this.path);
            Assert.Throws<FileLoadException>(() => new GvpHandler(this.path, GvpContentIdentifier.Fsx));

            Writer().Save(this.path);
            var handler = new GvpHandler(this.path, GvpContentIdentifier.Fsx);
            uint soundOffset = handler.Identifiers[3][0][0].SoundOffset;
            Assert.Throws<FileLoadException>(() => handler.OpenRiffFile(soundOffset + 4));
            Assert.Throws<FileLoadException>(() => handler.OpenRiffFile((uint)new FileInfo(this.path).Length + 1000000));
            using (Stream riff = handler.OpenRiffFile(soundOffset))
            {
                Assert.Equal(44 + 200, riff.Length);
            }
        }

        [Fact]
        public void TellsFilesOfTheGeneratorByTheirMark()
        {
            GvpFileWriter writer = Writer();
            writer.Save(this.path);
            Assert.False(GvpHandler.IsModifiedGvpFile(this.path, false));

            writer.GeneratorMark = true;
            writer.Save(this.path);
            Assert.True(GvpHandler.IsModifiedGvpFile(this.path, false));

            File.WriteAllBytes(this.path, new byte[3]);
            Assert.False(GvpHandler.IsModifiedGvpFile(this.path, true));

            string missing = this.path + ".missing";
            Assert.False(GvpHandler.IsModifiedGvpFile(missing, false));
            Assert.Throws<FileNotFoundException>(() => GvpHandler.IsModifiedGvpFile(missing, true));
        }
    }
}
