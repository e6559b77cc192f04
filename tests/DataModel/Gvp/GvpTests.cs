using System;
using System.IO;
using System.Linq;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.DataModel.Gvp
{
    public class GvpTests
    {
        private static GvpIdentifierCollection Empty()
        {
            return new GvpIdentifierCollection(new BinaryReader(new MemoryStream()), 0);
        }

        [Fact]
        public void IdentifiersAreFoundByIdAndByTextOrAliasWhateverTheCase()
        {
            var identifiers = Empty();

            var first = identifiers.Add("Intro");
            var second = identifiers.Add("outro");
            identifiers.AddAlias("Greeting", "INTRO");
            identifiers.AddAlias("outro", first);

            Assert.Equal(new uint[] { 1024, 1025 }, new[] { first.Id, second.Id });
            Assert.Same(first, identifiers["intro"]);
            Assert.Same(first, identifiers[1024u]);
            Assert.Same(first, identifiers["greeting"]);
            Assert.Same(second, identifiers["OUTRO"]);
            Assert.Null(identifiers["missing"]);
            Assert.Null(identifiers[1u]);
            Assert.Equal(2, identifiers.Count);
            Assert.Equal(new[] { first, second }, identifiers.OrderBy(i => i.Id));
            Assert.Equal(new[] { "GREETING", "INTRO", "OUTRO" }, identifiers.IdentifierTexts.OrderBy(t => t));
            Assert.Throws<ArgumentException>(() => identifiers.Add("INTRO"));
        }

        [Fact]
        public void VariationsAreKeptInTheOrderTheyArrive()
        {
            var identifier = new GvpIdentifier(7, "Intro");
            var zero = new[] { new GvpSoundAndPhrase(new[] { "zero" }, 0, null) };
            var one = new[] { new GvpSoundAndPhrase(new[] { "one" }, 0, null) };
            var two = new[] { new GvpSoundAndPhrase(new[] { "two" }, 0, null) };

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
            var marked = new GvpSoundAndPhrase(new[] { "Turn {dir} at {Fix}", "{other}" }, 0, null);
            var plain = new GvpSoundAndPhrase(new[] { "Hello" }, 0, null);

            Assert.Equal(new[] { "DIR", "FIX" }, marked.PhraseMarkers);
            Assert.Equal("Turn <dir> at <Fix>", marked.PhraseFS9Compatible);
            Assert.Empty(plain.PhraseMarkers);
            Assert.Equal("Hello", plain.PhraseFS9Compatible);
            Assert.Null(marked.GetWaveFile());
            Assert.Null(marked.WaveFileHash);
        }
    }
}
