/*
 * Models a tree of groups, each holding child groups and modifications. A group's inclusion comes
 * from its own Inclusion, or from its parent when it inherits; a root group counts as included.
 * Constructing or moving a group registers it in the parent's Groups list. When inclusion may have
 * changed, OnNodeIsIncludedChanged walks down the tree, then lets inheriting modifications
 * re-check against the storage's included groups.
 */
using System.Collections.Generic;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using System.Text.RegularExpressions;

namespace Jaltavia.EditVoicepack.DataModel
{
    public class Group : MyItemWithTitle
    {
        #region INSTANCE VARIABLES

        readonly GroupCollection groups = new GroupCollection();
        readonly ModificationCollection modifications = new ModificationCollection();

        Group parent;
        bool childGroupsExclusive = false;
        /// <summary>
        /// Last IsIncluded value passed on by OnNodeIsIncludedChanged; null until then, so the
        /// first comparison with a bool always differs.
        /// </summary>
        bool? lastIsIncludedRaised = null;
        ModificationType canCreate = ModificationType.Undefined;

        #endregion

        internal GroupCollection Groups
            { get { return groups; } }
        public virtual GvpContentIdentifier GvpContentIdentifier
            { get { if (parent == null) return GvpContentIdentifier.Fsx; else return parent.GvpContentIdentifier; } }
        public IEnumerable<Group> Descendents
        {
            get
            {
                // Depth-first pre-order: each child is yielded before its own descendants.
                foreach (Group grp in Groups)
                {
                    yield return grp;
                    foreach (Group subChild in grp.Descendents)
                        { yield return subChild; }
                }
            }
        }
        public IEnumerable<Group> Ancestors(bool includeSelf)
        {
            Group ancestor = includeSelf ? this : this.Parent;

            while (ancestor != null)
            {
                yield return ancestor;
                ancestor = ancestor.Parent;
            }
        }
        internal ModificationCollection Modifications
            { get { return modifications; } }
        public bool ChildGroupsExclusive
        {
            get { return childGroupsExclusive; }
            set { childGroupsExclusive = value; }
        }

        /// <summary>
        /// Resolves through the chain of parents, so a group without a parent reaches Storage only
        /// through an override.
        /// </summary>
        public override DataStorage Storage
            { get { return this.Parent.Storage; } }
        public Group Parent
            { get { return parent; } }
        public ModificationType CanCreate
            { get { return canCreate; } internal set { canCreate = value; } }
        public override bool IsIncluded
        {
            get
            {
                switch (Inclusion)
                {
                    case Inclusion.Include: return true;
                    case Inclusion.Exclude: return false;
                    // Any value other than Include or Exclude defers to the parent; for example, a
                    // child set to inherit under an excluded parent gives false.
                    default: 
                        if (Parent == null)
                             { return true; }
                        else { return Parent.IsIncluded; }
                }
            }
        }

        public Group(string title, Group parent)
            : base(title)
        {
            this.parent = parent;

            // Registering here makes a new group part of its parent's traversals immediately.
            if (parent != null) 
                { parent.Groups.Add(this); }
        }

        public void Move(Group newParent)
        {
            // Detach from the old parent first so the group is never listed under two parents.
            if (this.Parent != null)
                this.Parent.Groups.Remove(this);

            this.parent = newParent;

            if (newParent != null)
                newParent.Groups.Add(this);

            // The new parent may give a different inclusion, which is told as a parent's change is.
            if (this.lastIsIncludedRaised != this.IsIncluded)
                this.OnNodeIsIncludedChanged();
        }

        protected override void OnNodeIsIncludedChanged()
        {
            // Children are handled first, each only if its computed inclusion differs from what it
            // last raised, so subtrees with their own fixed Include or Exclude end the walk.
            foreach (Group grp in this.groups)
            {
                if (grp.lastIsIncludedRaised != grp.IsIncluded)
                    grp.OnNodeIsIncludedChanged();
            }

            // Recorded before the base notification so a re-entrant check sees this group as up to
            // date.
            this.lastIsIncludedRaised = this.IsIncluded;

            base.OnNodeIsIncludedChanged();
            
            foreach (Modification mod in this.modifications)
            {
                // Only modifications that inherit inclusion can be affected; each receives the
                // full set of included groups from storage.
                if (mod.Inclusion == Inclusion.Inherit)
                    mod.OnNodeIsIncludedMightBeChanged(this.Storage.GetIncludedGroups());
            }
        }
        public IEnumerable<Group> GetIncludedGroups()
        {
            // Pre-order: an excluded group is not yielded, but its children are still visited,
            // since an explicit Include below can include them again.
            if (this.IsIncluded) { yield return this; }
            foreach (Group child in groups) 
            { 
                foreach (Group childDescendents in child.GetIncludedGroups()) 
                    { yield return childDescendents; }
            }
        }
    }
}
