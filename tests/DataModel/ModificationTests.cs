/*
 * Tests for how modifications are flagged as duplicates and for the storage's lists of all
 * modifications and applied modifications. Modifications are added to groups under the shared test
 * storage, and their IsDublicate and IsIncluded flags are checked as Inclusion changes on the
 * modification, on its group, or through a move. The second test reads a private field by
 * reflection to add third-party modifications directly.
 */
using System.Linq;
using System.Reflection;
using Jaltavia.EditVoicepack.DataModel;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.DataModel
{
    public class ModificationTests
    {
        [Fact]
        public void ForcedVariationDuplicatesAreMarkedWhileMoreThanOneIsIncluded()
        {
            DataStorage storage = TestVoicepack.CreateStorage();
            var group = new Group("Airlines", storage);
            Modification first = TestVoicepack.NewModification(storage, "AIRLINE FOO");
            Modification second = TestVoicepack.NewModification(storage, "AIRLINE FOO");
            Modification unforced = TestVoicepack.NewModification(storage, "AIRLINE FOO");
            first.ForceVariation = second.ForceVariation = true;
            // All three have the same identifier and variation, but only the two with
            // ForceVariation set take part in duplicate marking.
            first.Variation = second.Variation = unforced.Variation = 1;
            group.Modifications.Add(first);
            group.Modifications.Add(second);
            group.Modifications.Add(unforced);
            Assert.True(first.IsDublicate && second.IsDublicate);
            Assert.False(unforced.IsDublicate);

            // Only one forced copy stays included, so neither copy is flagged, including the
            // excluded one.
            second.Inclusion = Inclusion.Exclude;
            Assert.False(first.IsDublicate || second.IsDublicate);

            // Inherit returns second to the group's inclusion, and the clash comes back.
            second.Inclusion = Inclusion.Inherit;
            Assert.True(first.IsDublicate && second.IsDublicate);

            group.Inclusion = Inclusion.Exclude;
            Assert.False(first.IsDublicate || second.IsDublicate);

            group.Inclusion = Inclusion.Include;
            // Different variation numbers do not clash, even when both are included.
            second.Variation = 0;
            Assert.False(first.IsDublicate || second.IsDublicate);
        }

        [Fact]
        public void AllModificationsFollowTheGroupsAndAppliedOnesFollowInclusion()
        {
            DataStorage storage = TestVoicepack.CreateStorage();
            var excluded = new Group("Excluded", storage) { Inclusion = Inclusion.Exclude };
            // Included sits inside the excluded group, and its explicit Include overrides the
            // parent.
            var included = new Group("Included", excluded) { Inclusion = Inclusion.Include };
            Modification inherited = TestVoicepack.NewModification(storage, "AIRLINE FOO");
            Modification forced = TestVoicepack.NewModification(storage, "AIRLINE BAR");
            Modification overridden = TestVoicepack.NewModification(storage, "AIRLINE BAZ");
            overridden.Inclusion = Inclusion.Exclude;
            included.Modifications.Add(inherited);
            included.Modifications.Add(overridden);
            // inherited is held by both groups but appears once in AllModifications.
            excluded.Modifications.Add(inherited);
            excluded.Modifications.Add(forced);

            // Third-party modifications come from signed packages, which cannot be made here: they
            // go straight into the storage's list, newest first.
            var thirdParty = (ModificationCollection)typeof(DataStorage)
                .GetField("orderedThirdPartyModifications", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(storage);
            Modification sameKey = TestVoicepack.NewModification(storage, "AIRLINE FOO");
            Modification newest = TestVoicepack.NewModification(storage, "AIRLINE QUX");
            Modification older = TestVoicepack.NewModification(storage, "AIRLINE QUX");
            thirdParty.Add(sameKey);
            thirdParty.Add(newest);
            thirdParty.Add(older);

            // The group modifications come first without repeats, followed by the third-party list
            // in the order it was filled.
            Assert.Equal(new[] { inherited, overridden, forced, sameKey, newest, older }, storage.AllModifications);
            // overridden is excluded by its own setting and forced by its group. sameKey shares
            // AIRLINE FOO with inherited, and with false the storage's own modification wins that
            // key. older loses to newest, which comes first in the list.
            Assert.Equal(new[] { inherited, newest }, storage.GetAppliedModifications(false));
            // With true, the third-party sameKey takes the AIRLINE FOO key instead of inherited.
            Assert.Equal(new[] { sameKey, newest }, storage.GetAppliedModifications(true));
            Assert.True(inherited.IsIncluded);
            // forced is held only by the excluded group. inherited counts as included because one
            // of its groups is included.
            Assert.False(forced.IsIncluded);

            // Detaching the top group also removes its nested group, so only the third-party
            // modifications are left.
            excluded.Move(null);
            Assert.Equal(new[] { sameKey, newest, older }, storage.AllModifications);
            Assert.False(inherited.IsIncluded);
        }
    }
}
