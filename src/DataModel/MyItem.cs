/*
 * Base of groups and modifications. A new item gets a fresh Guid and the current UTC time. The
 * Description and Inclusion setters act only on a real change: they stamp the time, then raise
 * PropertyChanged. An Inclusion change also calls OnNodeIsIncludedChanged, which Modification
 * overrides to record the value before raising "IsIncluded".
 */
using System;
using System.ComponentModel;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// What groups and modifications share: an id, a description, an inclusion setting and the
    /// time of the last change.
    /// </summary>
    public abstract class MyItem : INotifyPropertyChanged
    {
        private string description;
        /// <summary>
        /// Inherit by default, so a new modification is included only through an included group
        /// that holds it.
        /// </summary>
        private Inclusion inclusion = Inclusion.Inherit;

        public event PropertyChangedEventHandler PropertyChanged;

        protected MyItem()
        {
            this.Id = Guid.NewGuid();
            this.Timestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Settable so a copy, as in Modification.AsEvaluation, keeps the same id.
        /// </summary>
        public Guid Id { get; set; }

        public string Description
        {
            get { return this.description; }
            set
            {
                // Assigning the same value changes neither the timestamp nor raises an event.
                if (this.description != value)
                {
                    this.description = value;
                    UpdateTimestamp();
                    RaisePropertyChanged("Description");
                }
            }
        }

        /// <summary>
        /// A change raises "Inclusion", then lets the item tell that its inclusion might have
        /// changed with it.
        /// </summary>
        internal Inclusion Inclusion
        {
            get { return this.inclusion; }
            set
            {
                if (this.inclusion != value)
                {
                    this.inclusion = value;
                    UpdateTimestamp();
                    RaisePropertyChanged("Inclusion");
                    // Runs after the new value is stored, because Modification's override reads
                    // IsIncluded.
                    OnNodeIsIncludedChanged();
                }
            }
        }

        /// <summary>
        /// Settable so a copy can keep the original's time instead of its creation time.
        /// </summary>
        public DateTime Timestamp { get; set; }

        public abstract bool IsIncluded { get; }

        public abstract DataStorage Storage { get; }

        public abstract string DisplayTitle { get; }

        public void UpdateTimestamp()
        {
            this.Timestamp = DateTime.UtcNow;
        }

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnNodeIsIncludedChanged()
        {
            RaisePropertyChanged("IsIncluded");
        }
    }
}
