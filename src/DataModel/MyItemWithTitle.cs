/*
 * Gives an item a required title; real changes refresh the timestamp and notify listeners of both
 * Title and DisplayTitle.
 */
using System;

namespace Jaltavia.EditVoicepack.DataModel {
	public abstract class MyItemWithTitle : MyItem {
		private string title;

		public MyItemWithTitle(string title) {
			// Goes through the setter, so construction also validates the title and stamps the
			// timestamp.
			this.Title = title;
		}

		public string Title {
			get { return title; }
			set {
				if (String.IsNullOrEmpty(value)) throw new ArgumentNullException();
				if (title != value) {
					title = value;
					UpdateTimestamp();
					RaisePropertyChanged("Title");
				}
			}
		}

		public override string DisplayTitle {
			get { return this.Title; }
		}

		protected override void RaisePropertyChanged(string propertyName) {
			// DisplayTitle mirrors Title, so both must be raised together.
			if (propertyName == "Title") {
				RaisePropertyChanged("DisplayTitle");
			}

			base.RaisePropertyChanged(propertyName);
		}
	}
}
