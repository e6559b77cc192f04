/*
 * Tests for the voice pack identifier table, for the variations of one identifier, and for how
 * markers are read from a phrase. The first test builds the table's binary layout in memory, reads
 * it with GvpIdentifierCollection, and then adds identifiers and aliases to it. Text lookups in
 * any letter case are expected to find the same object, and stored texts come back in upper case.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.DataModel.Gvp
{
    public class GvpTests
    {
        [Fact]
        public void AddedIdentifiersTakeFreeIdsFromTenTwentyFourAndAreFoundWhateverTheCase()
        {
            // Each entry is a uint id followed by its text as NUL-terminated UTF-8. The count of 3
            // passed below must match the number written. The second 1025 entry, "Again", becomes
            // another text for the same identifier, as the assertion on identifiers[1025u] shows.
            var bytes = new MemoryStream();
            var writer = new BinaryWriter(bytes);
            foreach (var entry in new[] { Tuple.Create(1025u, "Taken"), Tuple.Create(7u, "Low"), Tuple.Create(1025u, "Again") })
            {
                writer.Write(entry.Item1);
                writer.Write(Encoding.UTF8.GetBytes(entry.Item2 + "\0"));
            }
            bytes.Position = 0;
            var identifiers = new GvpIdentifierCollection(new BinaryReader(bytes), 3);

            // Add takes the lowest free id from 1024 upward. 1024 is free, so Intro gets it; 1025
            // is taken, so outro gets 1026. Id 7 lies below the range and does not matter.
            var first = identifiers.Add("Intro");
            var second = identifiers.Add("outro");
            identifiers.AddAlias("Greeting", "INTRO");
            // The text "outro" already exists, so this alias leaves the earlier mapping in place:
            // OUTRO still finds second, and only one OUTRO appears in IdentifierTexts.
            identifiers.AddAlias("outro", first);

            Assert.Equal(new uint[] { 1024, 1026 }, new[] { first.Id, second.Id });
            Assert.Same(first, identifiers["intro"]);
            Assert.Same(first, identifiers["greeting"]);
            Assert.Same(second, identifiers["OUTRO"]);
            Assert.Same(identifiers[1025u], identifiers["again"]);
            Assert.Null(identifiers["missing"]);
            // Count counts identifiers, not texts: 7, 1024, 1025 and 1026.
            Assert.Equal(4, identifiers.Count);
            Assert.Equal(new[] { "AGAIN", "GREETING", "INTRO", "LOW", "OUTRO", "TAKEN" }, identifiers.IdentifierTexts.OrderBy(t => t));
            Assert.Throws<ArgumentException>(() => identifiers.Add("INTRO"));
        }

        [Fact]
        public void VariationsAreKeptInTheOrderTheyArrive()
        {
            var identifier = new GvpIdentifier(7, "Intro");
            var zero = new[] { new GvpSoundAndPhrase(new[] { "zero" }, 0, null) };
            var one = new[] { new GvpSoundAndPhrase(new[] { "one" }, 0, null) };
            var two = new[] { new GvpSoundAndPhrase(new[] { "two" }, 0, null) };

            // The index must equal the number of variations already held. After two are added, 3
            // and 1 are refused and 2 is accepted.
            identifier.AddVariation(0, zero);
            identifier.AddVariation(one);
            Assert.Throws<FileLoadException>(() => identifier.AddVariation(3, two));
            Assert.Throws<FileLoadException>(() => identifier.AddVariation(1, two));
            identifier.AddVariation(2, two);

            Assert.Equal(new[] { "zero", "one", "two" }, identifier.Select(v => v[0].Phrase));
            Assert.Equal("INTRO", identifier.Text);
        }

        [Fact]
        public void MarkersAndTheFs9PhraseComeFromTheFirstPhrase()
        {
            // Only the first phrase is read, so "{other}" gives no marker. Markers are
            // upper-cased, while the FS9 form keeps their case and only swaps the braces for angle
            // brackets.
            var marked = new GvpSoundAndPhrase(new[] { "Turn {dir} at {Fix}", "{other}" }, 0, null);

            Assert.Equal(new[] { "DIR", "FIX" }, marked.PhraseMarkers);
            Assert.Equal("Turn <dir> at <Fix>", marked.PhraseFS9Compatible);
        }
    }
}
