using System;
using System.ComponentModel;

namespace Jaltavia.EditVoicepack.DataModel {
    public class SoundSegment : INotifyPropertyChanged {
		private int sampleStart;
		private int sampleEnd;

		public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler SegmentChanged;

		/// <summary>
		/// Variation is limited to 0-15. Hash is stored as given and may be null or empty.
		/// </summary>
		public SoundSegment(string identifier, int variation, string hash) {
			if (String.IsNullOrEmpty(identifier)) throw new ArgumentNullException("identifier");
			if (variation < 0 || variation > 15) {
				throw new ArgumentOutOfRangeException("variation", "The variation must be in the range 0-15");
			}

			this.Identifier = identifier;
			this.Variation = variation;
			this.Hash = hash;
		}

		public string Identifier { get; private set; }

		public int Variation { get; private set; }

		public string Hash { get; private set; }

		/// <summary>
		/// Gets and sets the sample at which the sound segment should start
		/// </summary>
		/// <exception cref="System.ArgumentOutOfRangeException">The value to be assigned is less than zero.</exception>
		/// <exception cref="System.ArgumentOutOfRangeException">The value to be assigned is later than the end sample related to this object</exception>
		public int SampleStart {
			get { return sampleStart; }
			set {
				if (value < 0) {
					throw new ArgumentOutOfRangeException("SampleStart", "The sample start number can't be less than 0");
				}

				// A new segment starts at 0-0, so the end must be raised before the start can move
				// past zero.
				if (value > this.sampleEnd) {
					throw new ArgumentOutOfRangeException("SampleStart", "The sample start number can't be later than the end sample");
				}

				if (sampleStart != value) {
					sampleStart = value;
					this.RaisePropertyChanged("SampleStart");

					// SegmentChanged fires only on a real change, after PropertyChanged, so
					// listeners see the new value.
					if (SegmentChanged != null) {
						SegmentChanged(this, EventArgs.Empty);
					}
				}
			}
		}

		/// <summary>
		/// Gets and sets the sample at which the sound segment should end
		/// </summary>
		/// <exception cref="System.ArgumentOutOfRangeException">The value to be assigned is less than zero.</exception>
		/// <exception cref="System.ArgumentOutOfRangeException">The value to be assigned is before the SampleStart element</exception>
		public int SampleEnd {
			get { return sampleEnd; }
			set {
				if (value < 0) {
					throw new ArgumentOutOfRangeException("SampleEnd", "The sample end number can't be less than 0");
				}

				if (value < this.sampleStart) {
					throw new ArgumentOutOfRangeException("SampleEnd", "The sample end number can't be before the start sample");
				}

				if (sampleEnd != value) {
					sampleEnd = value;
					this.RaisePropertyChanged("SampleEnd");

					if (SegmentChanged != null) {
						SegmentChanged(this, EventArgs.Empty);
					}
				}
			}
		}	

		protected void RaisePropertyChanged(string propertyName) {
			if (this.PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		public SoundSegment Clone() {
			SoundSegment clone = new SoundSegment(this.Identifier, this.Variation, this.Hash);
			// End is copied before start because the start setter rejects values above the current
			// end. Copying start first would throw for any segment not starting at 0.
			clone.SampleEnd = this.SampleEnd;
			clone.SampleStart = this.SampleStart;

			return clone;
		}

		/// <summary>
		/// Formats as identifier, variation and sample range, for example "intro 3 (100-2500)".
		/// </summary>
		public override string ToString() {
			return String.Format("{0} {1} ({2}-{3})", this.Identifier, this.Variation, this.SampleStart, this.SampleEnd);
		}

	}
}
