using System.Collections.Generic;
using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// Keeps <see cref="List"/> holding every modification of a storage once: those of its group
    /// tree and the third-party ones, following the groups and modification lists as they change.
    /// </summary>
    internal class ModificationMonitor
    {
        private readonly DataStorage storage;

        /// <summary>
        /// How many watched lists hold each modification; it stays in the list while any does.
        /// </summary>
        private readonly Dictionary<Modification, int> holderCounts = new Dictionary<Modification, int>();

        public ModificationMonitor(DataStorage storage, ModificationCollection thirdPartyModifications)
        {
            this.storage = storage;
            this.List = new EventedList<Modification>();
            this.WatchGroup(storage);
            this.WatchModifications(thirdPartyModifications);
        }

        public EventedList<Modification> List { get; private set; }

        private void WatchGroup(Group group)
        {
            group.Groups.ListChanged += this.GroupsChanged;
            this.WatchModifications(group.Modifications);
            foreach (Group child in group.Groups)
            {
                this.WatchGroup(child);
            }
        }

        private void UnwatchGroup(Group group)
        {
            group.Groups.ListChanged -= this.GroupsChanged;
            group.Modifications.ListChanged -= this.ModificationsChanged;
            foreach (Modification modification in group.Modifications)
            {
                this.Release(modification);
            }

            foreach (Group child in group.Groups)
            {
                this.UnwatchGroup(child);
            }
        }

        private void WatchModifications(ModificationCollection modifications)
        {
            modifications.ListChanged += this.ModificationsChanged;
            foreach (Modification modification in modifications)
            {
                this.Hold(modification);
            }
        }

        private void GroupsChanged(object sender, ListChangedEventArgs<Group> e)
        {
            if (e.Action == ListAction.Add)
            {
                this.WatchGroup(e.Item);
            }
            else
            {
                this.UnwatchGroup(e.Item);
            }
        }

        private void ModificationsChanged(object sender, ListChangedEventArgs<Modification> e)
        {
            if (e.Action == ListAction.Add)
            {
                this.Hold(e.Item);
            }
            else
            {
                this.Release(e.Item);
            }
        }

        /// <summary>
        /// Joining or leaving a group can change whether a modification that follows its groups is
        /// included, so Hold and Release let it check.
        /// </summary>
        private void Hold(Modification modification)
        {
            int count;
            this.holderCounts.TryGetValue(modification, out count);
            this.holderCounts[modification] = count + 1;
            if (count == 0)
            {
                this.List.Add(modification);
            }

            modification.OnNodeIsIncludedMightBeChanged(this.storage.GetIncludedGroups());
        }

        private void Release(Modification modification)
        {
            int count = this.holderCounts[modification] - 1;
            if (count > 0)
            {
                this.holderCounts[modification] = count;
            }
            else
            {
                this.holderCounts.Remove(modification);
                this.List.Remove(modification);
            }

            modification.OnNodeIsIncludedMightBeChanged(this.storage.GetIncludedGroups());
        }
    }
}
