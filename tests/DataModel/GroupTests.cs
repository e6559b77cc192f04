/*
 * Tests for the group tree: building and moving groups, inclusion passing from parents to
 * children, and the effect of a move on the modifications a group holds. Each group is attached to
 * its parent when it is constructed, and Move later changes that parent. The tests check the
 * parent's Groups list, Descendents and Ancestors after each step, so all three views must agree.
 * One test uses the shared test voice pack so that it has modifications to mark as duplicates.
 */
using System.Collections.Generic;
using System.Linq;
using Jaltavia.EditVoicepack.DataModel;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.DataModel
{
    public class GroupTests
    {
        [Fact]
        public void MoveTakesTheGroupFromItsOldParentToTheNewOne()
        {
            var root = new Group("root", null);
            var first = new Group("first", root);
            var second = new Group("second", root);
            var child = new Group("child", first);
            var grandChild = new Group("grand child", child);

            // Descendents lists the tree depth first and leaves out the root. The subtree under
            // first comes before second, even though second was created before child.
            Assert.Equal(new[] { first, child, grandChild, second }, root.Descendents);
            // Ancestors runs from the nearest parent up to the root. With true, the group itself
            // comes first.
            Assert.Equal(new[] { child, first, root }, grandChild.Ancestors(false));
            Assert.Equal(new[] { grandChild, child, first, root }, grandChild.Ancestors(true));
            Assert.Empty(root.Ancestors(false));

            // Ancestors is worked out through child's parent, so grandChild's chain follows the
            // move without grandChild being touched.
            child.Move(second);

            Assert.Same(second, child.Parent);
            Assert.Empty(first.Groups);
            Assert.Equal(new[] { child }, second.Groups);
            Assert.Equal(new[] { child, second, root }, grandChild.Ancestors(false));

            // Move(null) detaches the group, and its whole subtree drops out of root.Descendents.
            child.Move(null);

            Assert.Null(child.Parent);
            Assert.Empty(second.Groups);
            Assert.Equal(new[] { first, second }, root.Descendents);
        }

        [Fact]
        public void AMovedGroupTellsItsModificationsTheInclusionOfItsNewParent()
        {
            DataStorage storage = TestVoicepack.CreateStorage();
            // These three groups are constructed with the storage as their parent rather than
            // another group.
            var airlines = new Group("Airlines", storage);
            var from = new Group("From", storage);
            var to = new Group("To", storage);
            var charter = new Group("Charter", from);
            Modification n1 = TestVoicepack.NewModification(storage, "AIRLINE FOO");
            Modification n2 = TestVoicepack.NewModification(storage, "AIRLINE FOO");
            n1.ForceVariation = n2.ForceVariation = true;
            airlines.Modifications.Add(n1);
            charter.Modifications.Add(n2);
            // Charter inherits From's exclusion, so n2 does not count, and n1 has nothing to clash
            // with.
            from.Inclusion = Inclusion.Exclude;
            Assert.False(n1.IsDublicate || n2.IsDublicate);

            // Under To, which inherits and so is included, both forced modifications of the same
            // identifier and variation are included, so both are flagged as duplicates.
            charter.Move(to);
            Assert.True(n1.IsDublicate && n2.IsDublicate);

            to.Inclusion = Inclusion.Exclude;
            Assert.False(n1.IsDublicate || n2.IsDublicate);
        }

        [Fact]
        public void InheritingGroupsFollowTheirParentAndAreToldWhenItChanges()
        {
            var root = new Group("root", null);
            var child = new Group("child", root);
            var grandChild = new Group("grand child", child);
            // An explicit Include keeps this group included when child is excluded.
            var included = new Group("included", child) { Inclusion = Inclusion.Include };
            var raised = new List<string>();
            grandChild.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);

            // No ancestor is excluded yet, so inheriting groups count as included.
            Assert.True(grandChild.IsIncluded);

            child.Inclusion = Inclusion.Exclude;

            Assert.False(child.IsIncluded);
            Assert.False(grandChild.IsIncluded);
            Assert.True(included.IsIncluded);
            // grandChild raises IsIncluded even though its own Inclusion never changed.
            Assert.Contains("IsIncluded", raised);

            root.Inclusion = Inclusion.Exclude;
            child.Inclusion = Inclusion.Inherit;
            grandChild.Inclusion = Inclusion.Include;

            // child inherits the root's exclusion, while grandChild's explicit Include overrides
            // it.
            Assert.False(child.IsIncluded);
            Assert.True(grandChild.IsIncluded);
        }

        [Fact]
        public void GetIncludedGroupsSkipsExcludedGroupsButVisitsTheirChildren()
        {
            var root = new Group("root", null);
            var excluded = new Group("excluded", root) { Inclusion = Inclusion.Exclude };
            var inheriting = new Group("inheriting", excluded);
            var included = new Group("included", excluded) { Inclusion = Inclusion.Include };
            var underIncluded = new Group("under included", included);
            var sibling = new Group("sibling", root);

            // The result follows the same depth-first order and includes root itself. Excluded and
            // inheriting are left out, but included and its inheriting child are still reached
            // through them.
            Assert.Equal(new[] { root, included, underIncluded, sibling }, root.GetIncludedGroups().ToList());
        }
    }
}
