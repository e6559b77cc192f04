/*
 * Describes a product with a fixed name and editable details, and holds its modifications in a
 * list that starts empty and is assigned only here.
 */
using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.DataModel {
	internal class ThirdPartyProduct {
		public string Name { get; private set; }
		public string Description { get; set; }
		public string Website { get; set; }
		public string LogoXaml { get; set; }
		public IList<Modification> Modifications {
			get;
			private set;
		}

		internal ThirdPartyProduct(string name) {
			this.Name = name;
			this.Modifications = new List<Modification>();
		}

		public override string ToString() {
			return this.Name;
		}
	}
}
