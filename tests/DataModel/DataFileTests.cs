/*
 * Tests FileDataMapper saving and loading a DataStorage through a fixed machine data folder. The
 * constructor and Dispose both turn off review mode and delete that folder, so each test starts
 * from a clean state. The xUnit collection keeps these tests from running in parallel with other
 * tests that share the same machine state. Describe renders every kept field as text, so a round
 * trip can be checked with one string comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Jaltavia.EditVoicepack.DataModel;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.DataModel
{
    /// <summary>
    /// Load and save through the machine's data folder, which each test starts without, as on a new
    /// machine.
    /// </summary>
    [Collection("Machine state")]
    public class DataFileTests : IDisposable
    {
        /// <summary>
        /// These are absolute paths on the real machine, so the tests write to and delete a shared
        /// folder.
        /// </summary>
        private const string Folder = "/usr/share/EditVoicepackX";
        private const string DataFile = Folder + "/EditVoicepackData.xml.gzip";
        /// <summary>
        /// A previous save, which loading falls back to when the data file is missing.
        /// </summary>
        private const string OldFile = DataFile + ".old";

        private readonly FileDataMapper mapper = new FileDataMapper();

        public DataFileTests()
        {
            // Dispose runs here too, so leftovers from an earlier run or a crashed test are
            // removed before the test starts.
            this.Dispose();
        }

        public void Dispose()
        {
            // Review mode is static and would otherwise carry over into the next test.
            FileDataMapper.SetReviewMode(false);
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }

        [Fact]
        public void SaveOnANewMachineThenLoadKeepsTheStorage()
        {
            DataStorage storage = TestVoicepack.CreateStorage();
            // With no saved file, Load gives the factory groups: "ICAO phraseology" and "FAA
            // phraseology".
            storage.Load();
            storage.AtcPhraseology = AtcPhraseologyVariant.Icao;
            var airlines = new Group("Airlines", storage) { Description = "Callsigns", ChildGroupsExclusive = true };
            var europe = new Group("Europe", airlines) { Inclusion = Inclusion.Exclude };

            Modification foo = TestVoicepack.NewModification(storage, "AIRLINE FOO");
            foo.ForceVariation = true;
            foo.Author = "Author";
            foo.Description = "Description";
            foo.Comment = "Comment";
            foo.Inclusion = Inclusion.Include;
            foo.GetSoundSegments(1).Add(new SoundSegment("DEMO 1", 1, "hash1") { SampleEnd = 400, SampleStart = 20 });
            new WaveMarker(30, "FOO", foo.GetWaveMarkers(1));
            foo.TranslatedPhrases.SetIfAvailable("de", "Foo Luft");
            foo.IgnoredWarnings.Add("Too long");
            airlines.Modifications.Add(foo);
            // The same modification now sits in two groups, and the round trip must keep both
            // entries.
            europe.Modifications.Add(foo);
            europe.Modifications.Add(TestVoicepack.NewModification(storage, "AIRLINE BAR"));

            this.mapper.Save(storage, forVoicepackUpdate: false, isLicensed: false);
            DataStorage loaded = TestVoicepack.CreateStorage();
            loaded.Load();

            Assert.True(File.Exists(DataFile));
            string saved = string.Concat(storage.Groups.Select(Describe));
            // Describe includes ids, timestamps, voices, segments, markers and ignored warnings,
            // so any field lost in saving changes this string.
            Assert.Equal(saved, string.Concat(loaded.Groups.Select(Describe)));
            // Confirms that the translation actually reached the compared text, so the equality
            // above does cover it.
            Assert.Contains("de=Foo Luft", saved);
            Assert.Equal(AtcPhraseologyVariant.Icao, loaded.AtcPhraseology);
        }

        [Fact]
        public void LoadTakesTheSavedFileThenItsOldFileThenTheFactoryFile()
        {
            DataStorage storage = TestVoicepack.CreateStorage();
            storage.Load();
            Assert.Equal(new[] { "ICAO phraseology", "FAA phraseology" }, storage.Groups.Select(g => g.Title));
            new Group("First", storage);
            this.mapper.Save(storage, false, false);
            byte[] firstSave = File.ReadAllBytes(DataFile);
            new Group("Second", storage);
            this.mapper.Save(storage, false, false);
            // The old file is overwritten with the first save, so it holds "First" whatever the
            // mapper itself put there.
            File.WriteAllBytes(OldFile, firstSave);

            // Each delete removes one source, which shows the load order: data file, then old
            // file, then factory groups.
            Assert.Equal("Second", LoadGroupTitles().Last());
            File.Delete(DataFile);
            Assert.Equal("First", LoadGroupTitles().Last());
            File.Delete(OldFile);
            Assert.Equal("FAA phraseology", LoadGroupTitles().Last());
        }

        [Fact]
        public void SwitchingToIcaoExcludesFaa()
        {
            DataStorage storage = TestVoicepack.CreateStorage();
            storage.Load();
            // A fresh storage starts with the built-in phraseology.
            Assert.Equal(AtcPhraseologyVariant.BuildIn, storage.AtcPhraseology);

            storage.AtcPhraseology = AtcPhraseologyVariant.Faa;
            // Going from FAA to ICAO must set the FAA group back to excluded.
            storage.AtcPhraseology = AtcPhraseologyVariant.Icao;

            Assert.Equal(AtcPhraseologyVariant.Icao, storage.AtcPhraseology);
            Assert.Equal(Inclusion.Exclude, storage.GetSpecialGroup(SpecialGroupType.FaaPhraseology).Inclusion);
        }

        [Fact]
        public void ReviewModeSaveLeavesTheNormalFileAlone()
        {
            DataStorage storage = TestVoicepack.CreateStorage();
            storage.Load();
            this.mapper.Save(storage, false, false);
            byte[] normal = File.ReadAllBytes(DataFile);

            // In review mode, saves go to a separate _Review file and loads read from it.
            FileDataMapper.SetReviewMode(true);
            new Group("Reviewed", storage);
            this.mapper.Save(storage, false, false);

            Assert.Equal(normal, File.ReadAllBytes(DataFile));
            Assert.True(File.Exists(Folder + "/EditVoicepackData_Review.xml.gzip"));
            Assert.Equal("Reviewed", LoadGroupTitles().Last());
            FileDataMapper.SetReviewMode(false);
            // With review mode off, loading reads the untouched normal file again, which holds
            // only the factory groups.
            Assert.Equal("FAA phraseology", LoadGroupTitles().Last());
        }

        [Fact]
        public void UnlicensedVoicepackUpdateSaveWritesTheEvaluationGroupWithTheDemoSounds()
        {
            DataStorage storage = TestVoicepack.CreateStorage();
            storage.Load();
            var excluded = new Group("Excluded", storage) { Inclusion = Inclusion.Exclude };
            Modification forcedDemo = TestVoicepack.NewModification(storage, "DEMO 1");
            forcedDemo.ForceVariation = true;
            forcedDemo.Variation = 1;
            excluded.Modifications.Add(forcedDemo);
            excluded.Modifications.Add(TestVoicepack.NewModification(storage, "AIRLINE FOO"));

            // A voicepack-update save without a licence goes to the update location, not to
            // DataFile.
            this.mapper.Save(storage, forVoicepackUpdate: true, isLicensed: false);
            DataStorage update = TestVoicepack.CreateStorage();
            this.mapper.Load(update, update.GvpContentIdentifier, DataStorageLoadType.VoicepackUpdate);

            Assert.False(File.Exists(DataFile));
            // The evaluation group is identified by its fixed Guid, not by its title.
            Group evaluation = update.Groups.Single(g => g.Id == new Guid("e91c9a34-37ab-41d6-83f2-76afa1a2fe42"));
            // Each entry reads identifier, variation, inclusion, phrase and the start-end of every
            // segment over all defined voices. The excluded modifications appear first, each with
            // one 0-100 segment. The included demo comes last, with one 0-500 segment per voice.
            Assert.Equal(
                new[] { "DEMO 1 1 Exclude Phrase of DEMO 1 0-100", "AIRLINE FOO 0 Exclude Phrase of AIRLINE FOO 0-100", "DEMO 1 0 Include Demo one 0-500,0-500" },
                evaluation.Modifications.Select(m => m.Identifier + " " + m.Variation + " " + m.Inclusion + " " + m.Phrase + " "
                    + string.Join(",", m.DefinedVoiceNumbers.SelectMany(v => m.GetSoundSegments(v)).Select(s => s.SampleStart + "-" + s.SampleEnd))));
            // The demo's segments arrive with a hash.
            Assert.NotNull(evaluation.Modifications.First(m => m.Inclusion == Inclusion.Include).GetSoundSegments(1)[0].Hash);
            // The user's own excluded group is kept as well, with both of its modifications.
            Assert.Equal(2, update.Groups.Single(g => g.Title == "Excluded").Modifications.Count);
        }

        [Fact]
        public void LinkedFlightSimulatorPathsKeepTheFoldersThatExist()
        {
            // The folder was deleted beforehand, so no update settings exist yet.
            Assert.False(FileDataMapper.DoesUpdateSettingsExists);
            // The trailing '/' is trimmed here and passed again below, which shows that the stored
            // path loses it.
            string existing = Path.GetTempPath().TrimEnd('/');

            FileDataMapper.SetLinkedFlightSimulatorPaths(new[] { existing + "/", "/no/such/simulator" });

            Assert.True(FileDataMapper.DoesUpdateSettingsExists);
            // The missing folder is dropped and the existing one is kept without its trailing
            // separator.
            Assert.Equal(new[] { existing }, FileDataMapper.GetLinkedFlightSimulatorPaths());
        }

        /// <summary>
        /// Builds a new storage on each call, so the result reflects whichever files exist at that
        /// moment.
        /// </summary>
        private IEnumerable<string> LoadGroupTitles()
        {
            DataStorage loaded = TestVoicepack.CreateStorage();
            loaded.Load();
            return loaded.Groups.Select(g => g.Title);
        }

        /// <summary>
        /// Everything the data file keeps of the groups and their modifications, as text.
        /// </summary>
        private static string Describe(Group group)
        {
            var text = new StringBuilder();
            // The "u" format has one-second resolution, so timestamps that differ by less than a
            // second compare as equal.
            text.AppendLine(string.Join("|", group.Id, group.Title, group.Description, group.Inclusion, group.IsIncluded, group.ChildGroupsExclusive, group.Timestamp.ToString("u"), group.Storage.GetSpecialGroupType(group)));
            foreach (Modification m in group.Modifications)
            {
                text.AppendLine(string.Join("|", m.Id, m.FullIdentifier, m.ForceVariation, m.Variation, m.Inclusion, m.IsIncluded, m.Phrase, m.Author, m.Description, m.Comment, m.Timestamp.ToString("u"), string.Join(",", m.IgnoredWarnings)));
                text.AppendLine(string.Join(",", m.TranslatedPhrases.NonEmpty.Select(t => t.LanguageCode + "=" + t.Text)));
                // Adds one line per defined voice, listing its segments with their hashes and its
                // wave markers as position and name.
                foreach (int voice in m.DefinedVoiceNumbers)
                {
                    text.AppendLine(voice + ": " + string.Join(",", m.GetSoundSegments(voice).Select(s => s + " " + s.Hash)) + " " + string.Join(",", m.GetWaveMarkers(voice).Select(w => w.Position + w.Name)));
                }
            }

            foreach (Group child in group.Groups)
            {
                // Child groups follow the parent's own modifications, depth first, so the nesting
                // order is part of the comparison.
                text.Append(Describe(child));
            }

            return text.ToString();
        }
    }
}
