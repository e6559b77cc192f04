using System;
using System.IO;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.Gvp.GvpGenerators;
using Jaltavia.EditVoicepack.Stubs.FlightSimulator;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.Gvp
{
    public class GvpGeneratorTests : IDisposable
    {
        private readonly string source = Path.GetTempFileName();
        private readonly string target = Path.GetTempFileName();
        private readonly DataStorage storage;

        /// <summary>
        /// A voice pack of two voices, with GREETING changed to a new phrase whose audio joins
        /// 200 samples of ALPHA and 500 of BRAVO. BRAVO is also named by the alias "ATC_NAME B".
        /// </summary>
        public GvpGeneratorTests()
        {
            var writer = new GvpFileWriter("Male 1", "Male 2");
            writer.AddIdentifier(1, "ATC_NAME ALPHA", new[] { new GvpSound(GvpFileWriter.Tone(22050, 440), "alpha"), new GvpSound(GvpFileWriter.Tone(11025, 440), "alpha", "alfa") });
            writer.AddIdentifier(2, "ATC_NAME BRAVO", new[] { new GvpSound(GvpFileWriter.Tone(2000, 660), "bravo"), new GvpSound(GvpFileWriter.Tone(2000, 330), "bravo") });
            writer.AddAlias(2, "ATC_NAME B");
            writer.AddIdentifier(3, "GREETING", new[] { new GvpSound(GvpFileWriter.Tone(900, 300), "hello"), new GvpSound(null, "hello") });
            writer.Save(this.source);
            this.storage = new DataStorage(new GvpHandler(this.source, GvpContentIdentifier.Fsx));

            var modification = new Modification(ModificationType.Phrase, "GREETING", this.storage, GvpContentIdentifier.Fsx) { Phrase = "welcome {CALLSIGN}" };
            for (int voice = 0; voice < 2; voice++)
            {
                modification.GetSoundSegments(voice).Add(new SoundSegment("ATC_NAME ALPHA", 0, null) { SampleEnd = 300, SampleStart = 100 });
                modification.GetSoundSegments(voice).Add(new SoundSegment("ATC_NAME BRAVO", 0, null) { SampleEnd = 700, SampleStart = 200 });
            }
            var farewell = new Modification(ModificationType.Phrase, "FAREWELL", this.storage, GvpContentIdentifier.Fsx) { Phrase = "bye" };
            farewell.GetSoundSegments(0).Add(new SoundSegment("ATC_NAME BRAVO", 0, null) { SampleEnd = 100 });
            var mine = new Group("Mine", this.storage);
            mine.Modifications.Add(modification);
            mine.Modifications.Add(farewell);
        }

        public void Dispose()
        {
            File.Delete(this.source);
            File.Delete(this.target);
        }

        [Fact]
        public void WritesTheAppliedModificationInPlaceOfTheOriginal()
        {
            // A second generation writes the identifier that only a modification brings again.
            new GvpGeneratorFsx(CancelationRequester.None).Generate(this.storage, this.target, 1, 0);
            new GvpGeneratorFsx(CancelationRequester.None).Generate(this.storage, this.target, 1, 0);

            var generated = new GvpHandler(this.target, GvpContentIdentifier.Fsx);
            Assert.Equal(100u, generated.Identifiers["FAREWELL"][0][0].GetWaveFile().SampleLength);
            Assert.Null(generated.Identifiers["FAREWELL"][0][1].GetWaveFile());
            GvpSoundAndPhrase greeting = generated.Identifiers["GREETING"][0][1];
            Assert.Equal("welcome {CALLSIGN}", greeting.Phrase);
            Assert.Equal(700u, greeting.GetWaveFile().SampleLength);
            Assert.Equal(new[] { "alpha", "alfa" }, generated.Identifiers["ATC_NAME ALPHA"][0][1].Phrases);
            Assert.Equal(this.storage.GvpHandler.Identifiers["ATC_NAME BRAVO"][0][0].WaveFileHash, generated.Identifiers["ATC_NAME BRAVO"][0][0].WaveFileHash);
            Assert.True(GvpHandler.IsModifiedGvpFile(this.target, false));
            Assert.False(GvpHandler.IsModifiedGvpFile(this.source, false));
        }

        [Fact]
        public void AModificationNamedByAnAliasTakesThePlaceOfItsIdentifier()
        {
            var viaAlias = new Modification(ModificationType.Phrase, "ATC_NAME B", this.storage, GvpContentIdentifier.Fsx) { Phrase = "via alias" };
            viaAlias.GetSoundSegments(0).Add(new SoundSegment("ATC_NAME ALPHA", 0, null) { SampleEnd = 1500 });
            new Group("Aliases", this.storage).Modifications.Add(viaAlias);

            new GvpGeneratorFsx(CancelationRequester.None).Generate(this.storage, this.target, 1, 0);

            GvpSoundAndPhrase bravo = new GvpHandler(this.target, GvpContentIdentifier.Fsx).Identifiers["ATC_NAME BRAVO"][0][0];
            Assert.Equal("via alias", bravo.Phrase);
            Assert.Equal(1500u, bravo.GetWaveFile().SampleLength);
        }

        [Fact]
        public void TheFs2004GeneratorWritesAngleBracketMarkers()
        {
            new GvpGenerator2004(CancelationRequester.None).Generate(this.storage, this.target, 1, 0);

            Assert.Equal("welcome <CALLSIGN>", new GvpHandler(this.target, GvpContentIdentifier.Fsx).Identifiers["GREETING"][0][0].Phrase);
        }

        [Fact]
        public void AFasterTempoShortensTheAudio()
        {
            new GvpGeneratorFsx(CancelationRequester.None).Generate(this.storage, this.target, 1.5f, 0);

            uint length = new GvpHandler(this.target, GvpContentIdentifier.Fsx).Identifiers["ATC_NAME ALPHA"][0][0].GetWaveFile().SampleLength;
            Assert.InRange(length / 22050.0, 0.6, 0.73);
        }

        [Fact]
        public void ACancelledRequesterStopsTheGeneration()
        {
            var requester = new CancelationRequester();
            requester.RequestCancelation();

            Assert.Throws<OperationCanceledException>(() => new GvpGeneratorFsx(requester).Generate(this.storage, this.target, 1, 0));
        }
    }
}
