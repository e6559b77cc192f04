/*
 * Tests for importing modifications from XML files. Three kinds of input are covered: XML written
 * by FileDataMapper itself, the older format that lists segments per voice by name, and files that
 * must be signed or name an unknown type. The Import helper writes the XML to a temporary file and
 * reads it back into the shared test storage. Text flattens a modification into one comparable
 * string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.DataModel
{
    public class ImportTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own storage and
        /// mapper.
        /// </summary>
        private readonly DataStorage storage = TestVoicepack.CreateStorage();
        private readonly FileDataMapper mapper = new FileDataMapper();

        [Fact]
        public void ExportedModificationsImportBack()
        {
            Modification foo = TestVoicepack.NewModification(this.storage, "AIRLINE FOO");
            foo.ForceVariation = true;
            foo.Variation = 2;
            // The marker is built against voice 0's marker list. Text lists markers, so the round
            // trip checks that it survives.
            new WaveMarker(30, "FOO", foo.GetWaveMarkers(0));
            foo.TranslatedPhrases.SetIfAvailable("fr", "Foo air");
            // bar keeps the defaults and a different segment end of 700, so the two modifications
            // differ.
            Modification bar = TestVoicepack.NewModification(this.storage, "AIRLINE BAR", 700);

            List<ModificationImportResult> results = this.Import(this.mapper.GetModificationsXml(new[] { foo, bar }), false);

            // Results come back in file order, and each is compared on every field Text covers.
            Assert.Equal(new[] { Text(foo), Text(bar) }, results.Select(r => Text(r.Modification)));
            Assert.All(results, r => Assert.Null(r.ValidationError));
            Assert.All(results, r => Assert.False(r.IsSigned));
            // XML for a single modification imports the same as the list form.
            Assert.Equal(Text(foo), Text(this.Import(this.mapper.GetModificationXml(foo), false).Single().Modification));

            // Files of the FSX SP1 beta separated the type with a space.
            string beta = this.mapper.GetModificationXml(bar).Replace("\"Phrase_AIRLINE BAR\"", "\"Phrase AIRLINE\"");
            // The beta spelling "Phrase AIRLINE" imports with the underscore form as its full
            // identifier.
            Assert.Equal("Phrase_AIRLINE", this.Import(beta, false).Single().Modification.FullIdentifier);
        }

        [Fact]
        public void LegacyImportTellsWhenTheAudioDoesNotFitTheInstalledVoicepack()
        {
            // Fits covers the whole 1000 samples of AIRLINE FOO's variation in the test voice
            // pack. Male1 uses DEMO 1 variation 1, samples 10 to 500.
            const string Fits = "<voice name='Male 2'><sound_segments><sound_segment identifier='AIRLINE FOO' variation='0' start_sample='0' end_sample='1000'/></sound_segments></voice>";
            const string Male1 = "<voice name='Male 1' phrase='Foo'><sound_segments><sound_segment identifier='DEMO 1' variation='1' start_sample='10' end_sample='500'/></sound_segments></voice>";
            // BAR's Male 2 segment ends at 1001, one sample past the audio, and BAZ has no Male 2
            // voice at all.
            string xml = "<custom_voicepack_modifications>"
                + "<custom_modification identifier='Phrase_AIRLINE FOO' use_variation='True' variation='20'><author>Me</author><voices>" + Male1 + Fits + "</voices></custom_modification>"
                + "<custom_modification identifier='Phrase_AIRLINE BAR'><voices>" + Male1 + Fits.Replace("'1000'", "'1001'") + "</voices></custom_modification>"
                + "<custom_modification identifier='Phrase_AIRLINE BAZ'><voices>" + Male1 + "</voices></custom_modification>"
                + "</custom_voicepack_modifications>";

            List<ModificationImportResult> results = this.Import(xml, false);

            // The errors are listed in the same order as the modifications: FOO, BAR, BAZ.
            Assert.Equal(
                new[] { null, "An audio fragment is not compatible with this version of Flight Simulator.", "Missing audio fragments for voice Male 2" },
                results.Select(r => r.ValidationError));
            Modification foo = results[0].Modification;
            // variation='20' comes back as 15. The phrase comes from the Male 1 voice's phrase
            // attribute. Segments are listed per voice number, Male 1 first, each as "identifier
            // variation (start-end)".
            Assert.Equal("AIRLINE FOO 15 True Foo Me DEMO 1 1 (10-500)|AIRLINE FOO 0 (0-1000)", foo.Identifier + " " + foo.Variation + " " + foo.ForceVariation + " " + foo.Phrase + " " + foo.Author + " "
                + string.Join("|", foo.DefinedVoiceNumbers.SelectMany(v => foo.GetSoundSegments(v))));
        }

        [Fact]
        public void ImportRefusesUnsignedFilesWhereASignatureIsRequiredAndUnknownTypes()
        {
            string xml = this.mapper.GetModificationXml(TestVoicepack.NewModification(this.storage, "AIRLINE FOO"));

            // The same unsigned XML imports when no signature is required and is refused when one
            // is.
            Assert.Single(this.Import(xml, false));
            var refused = Assert.Throws<InvalidDataException>(() => this.Import(xml, true));
            Assert.StartsWith("The addon package is not signed correctly: ", refused.Message);
            // Changing the type prefix to Sound_ makes the import throw ArgumentException.
            Assert.Throws<ArgumentException>(() => this.Import(xml.Replace("Phrase_", "Sound_"), false));
        }

        private List<ModificationImportResult> Import(string xml, bool requiresSignature)
        {
            // GetTempFileName creates an empty file, which is then overwritten. ToList runs the
            // import to the end while the file still exists, and finally deletes the file even
            // when Import throws.
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, xml);
                return this.mapper.Import(this.storage, path, requiresSignature, GvpContentIdentifier.Fsx).ToList();
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static string Text(Modification m)
        {
            // The fields are joined with "|", translations with ",", and each voice as
            // "number:segments" followed by markers given as position and name.
            return string.Join("|", m.FullIdentifier, m.ForceVariation, m.Variation, m.Phrase, string.Join(",", m.TranslatedPhrases.NonEmpty.Select(t => t.LanguageCode + t.Text)),
                string.Join(",", m.DefinedVoiceNumbers.Select(v => v + ":" + string.Join(",", m.GetSoundSegments(v)) + string.Join(",", m.GetWaveMarkers(v).Select(w => w.Position + w.Name)))));
        }
    }
}
