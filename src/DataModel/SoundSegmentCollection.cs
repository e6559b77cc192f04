/*
 * Keeps a modification's sound segments; lists built through the public constructor update the
 * owning modification's timestamp on each list change, while clones skip that hook.
 */
using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.DataModel {
	internal class SoundSegmentCollection : EventedList<SoundSegment> {
		public Modification Modification { get; private set; }

		public SoundSegmentCollection(Modification modification)
			: this(modification, updateTimestampOnChanges: true) {
		}

		private SoundSegmentCollection(Modification modification, bool updateTimestampOnChanges) : base() {
			this.Modification = modification;
			
			if (updateTimestampOnChanges) {
				this.ListChanged += (sender, args) => modification?.UpdateTimestamp();
			}
		}

		/// <summary>
		/// A deep clone copies each segment; a shallow one shares the same segment objects with
		/// this list.
		/// </summary>
		public SoundSegmentCollection Clone(bool deep) {
			var clone = new SoundSegmentCollection(this.Modification, updateTimestampOnChanges: false);
			
			foreach (var entry in this) {
				clone.Add(deep ? entry.Clone() : entry);
			}

			return clone;
		}
	}
}
