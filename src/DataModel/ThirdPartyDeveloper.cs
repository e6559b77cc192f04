/*
 * Describes a third-party developer by a fixed name plus editable website, description and logo
 * XAML, and holds its products in a list that starts empty.
 */
using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.DataModel {
	internal class ThirdPartyDeveloper {
		public string Name { get; private set; }
		public string Website { get; set; }
		public string Description { get; set; }
		public string LogoXaml { get; set; }
		public IList<ThirdPartyProduct> Products {
			get;
			private set;
		}

		internal ThirdPartyDeveloper(string name) {
			this.Name = name;
			this.Products = new List<ThirdPartyProduct>();
		}

		public override string ToString() {
			return this.Name;
		}
	}
}
