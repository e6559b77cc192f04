using System;
using System.Collections.Generic;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.DomainModel
{
    /// <summary>
    /// Updates IsDublicate property on modifications in DataStorage.
    /// </summary>
    /// <example>DataStorage.AllModificationrs[n].IsDublicate</example>
    internal class DuplicationMonitor
    {
        /// <summary>
        /// A backreference to what bucket a modification belongs to.
        /// </summary>
        private readonly Dictionary<Modification, CurrentModificationKey> currentBucketKey =
            new Dictionary<Modification, CurrentModificationKey>();

        /// <summary>
        /// The 'buckets' of modifications. Any modification in a 'bucket' is identified
        /// as Dublicate if there is more than one of them in the 'bucket' that is included.
        /// </summary>
        private readonly Dictionary<CurrentModificationKey, List<Modification>> buckets =
            new Dictionary<CurrentModificationKey, List<Modification>>();

        /// <summary>
        /// Initializes an instance of <see cref="DuplicationMonitor"/>.
        /// </summary>
        /// <param name="dataStorage">The DataStorage to control.</param>
        /// <example>new DuplicationMonitor(DataStorage)</example>
        public DuplicationMonitor(DataStorage dataStorage)
        {
            // Subscribe to the dataStorage
            dataStorage.AllModifications.ListChanged += ListChangedHandler;

            // Make sure that the monitor is up to date before continueing.
            foreach (var modification in dataStorage.AllModifications)
            {
                // Catches up on modifications that existed before the subscription above, so later
                // events and the buckets stay consistent.
                EnsureInCorrectBucket(modification);
            }
        }

        /// <summary>
        /// The key with wich CurrentModifications are kept in collections.
        /// </summary>
        private class CurrentModificationKey
        {
            private ModificationType type;
            private string identifier;
            private int? variation;
            /// <summary>
            /// Initializes an instance of <see cref="CurrentModificationKey"/>.
            /// </summary>
            /// <param name="mod">The modification to read key values from.</param>
            public CurrentModificationKey(Modification mod)
            {
                type = mod.ModificationType;
                identifier = mod.Identifier;
                // The variation is part of the key only when it is forced. Unforced modifications
                // with the same type and identifier share one bucket whatever their Variation.
                variation = mod.ForceVariation ? mod.Variation : (int?)null;
            }


            public override bool Equals(object obj)
            {
                var entry = obj as CurrentModificationKey;
                return entry != null
                    && entry.type == type
                    && entry.identifier == identifier
                    && entry.variation == variation;
            }

            public override int GetHashCode()
            {
                int hash = 17;
                // Identifier must not be null here, or hashing throws.
                hash = hash * 31 + identifier.GetHashCode();
                hash = hash * 31 + type.GetHashCode();
                // A missing variation hashes as -1. A forced variation of -1 hashes the same, but
                // Equals still tells them apart.
                return hash * 31 + (variation ?? -1).GetHashCode();
            }

            public override string ToString()
            {
                var variationText = string.Empty;
                if (variation.HasValue)
                {
                    variationText = string.Format(" ({0})", variation);
                }
                return string.Format("{0} {1}{2}", type, identifier, variationText);
            }
        }


        /// <summary>
        /// Ensures that the given modification is in the correct 'bucket' to begin with.
        /// </summary>
        /// <param name="mod">The modification to check.</param>
        /// <remarks>Registers an event handler in the given Modification.</remarks>
        private void EnsureInCorrectBucket(Modification mod)
        {
            // Remove from current bucket if necessary
            // and make sure to record what bucket it belongs to.
            RemoveFromExistingBucket(mod);
            // The key is a snapshot taken now. Later property changes re-bucket only through
            // ModificationPropertyChanged.
            var key = new CurrentModificationKey(mod);
            // This back reference is what lets the modification be found in its old bucket after
            // its key fields have changed.
            currentBucketKey[mod] = key;

            // Add to and fetch current bucket
            List<Modification> bucket;
            if (!buckets.TryGetValue(key, out bucket))
            {
                bucket = new List<Modification>();
                buckets[key] = bucket;
            }
            // The same modification is never in two buckets, because it was just removed from its
            // previous one.
            bucket.Add(mod);

            // Refresh bucket
            RefreshBucketDuplication(bucket);

            // Register for property changed event on every item added to the list
            mod.PropertyChanged += ModificationPropertyChanged;
        }

        /// <summary>
        /// Remove the modification from a maybe existing bucket.
        /// </summary>
        /// <param name="mod">The modification to remove.</param>
        /// <remarks>Unregisters an event handler in the given Modification.</remarks>
        private void RemoveFromExistingBucket(Modification mod)
        {
            // Remove from current bucket if necessary
            CurrentModificationKey key;
            if (currentBucketKey.TryGetValue(mod, out key))
            {
                // The handler is removed here and added again in EnsureInCorrectBucket, so each
                // tracked modification keeps exactly one subscription.
                currentBucketKey.Remove(mod);
                var bucket = buckets[key];
                bucket.Remove(mod);

                // If bucket is empty, remove it from buckets
                if (bucket.Count == 0)
                {
                    // Empty buckets are dropped so the dictionary does not grow with stale keys.
                    buckets.Remove(key);
                }
                else
                {
                    // Otherwise refresh and update dublicate state on previous bucket
                    RefreshBucketDuplication(bucket);
                }

                // Unregiter the changed event handler
                mod.PropertyChanged -= ModificationPropertyChanged;
            }
        }

        /// <summary>
        /// Refreshes IsDublicate in all modifications in given bucket.
        /// </summary>
        /// <param name="bucket">The bucket to refresh.</param>
        private void RefreshBucketDuplication(List<Modification> bucket)
        {
            // Only included entries count. Two included and one excluded entry mark all three as
            // duplicates, excluded one too.
            int countIncludedEntries = 0;
            foreach (var entry in bucket)
            {
                if (entry.IsIncluded)
                {
                    countIncludedEntries++;
                }
            }
            foreach (var entry in bucket)
            {
                // Every entry is rewritten, so an entry left alone in its bucket is reset to not
                // duplicate.
                entry.SetIsDublicateFromMonitor(countIncludedEntries > 1);
            }
        }

        /// <summary>
        /// Event handler for changed event on modification.
        /// </summary>
        /// <param name="sender">Should always be a modification.</param>
        /// <param name="e">Which property changed.</param>
        private void ModificationPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other properties do not move the modification between buckets.
            switch (e.PropertyName)
            {
                case "Identifier":
                case "ForceVariation":
                case "Variation":
                case "ModificationType":
                case "IsIncluded":
                    // These might change the bucket a modification belongs to, or how many in it
                    // are included.
                    EnsureInCorrectBucket((Modification)sender);
                    break;
            }
        }

        /// <summary>
        /// Event handler for list change event on DataStorage.AllModifications.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="listChangedEventArgs">What has changed.</param>
        private void ListChangedHandler(object sender, ListChangedEventArgs<Modification> listChangedEventArgs)
        {
            switch (listChangedEventArgs.Action)
            {
                case ListAction.Add:
                    // A modification added twice is moved, not doubled, because
                    // EnsureInCorrectBucket removes it from any current bucket first.
                    EnsureInCorrectBucket(listChangedEventArgs.Item);
                    break;
                case ListAction.Remove:
                    // Removing an untracked modification does nothing.
                    RemoveFromExistingBucket(listChangedEventArgs.Item);
                    break;
                default:
                    // The list raises only Add and Remove, so any other action means the event
                    // contract has changed.
                    throw new NotImplementedException("Unknown list operation: " + listChangedEventArgs.Action.ToString());
            }
        }
    }
}
