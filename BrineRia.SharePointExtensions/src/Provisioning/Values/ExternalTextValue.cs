/*
 * Reads the whole file at Url, resolved through the context, as text on each evaluation and
 * returns it as a string, ignoring the old value.
 */
using System.ComponentModel;
using System.IO;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Values {
	[SetupValue("ExternalText")]
	[DefaultProperty("Url")]
	public sealed class ExternalTextValue : BaseValue {
		private string url;

		public ExternalTextValue()
			: base("ExternalText") {
		}

        internal ExternalTextValue(string value) 
            : this() {
            this.Url = value;
        }

        [Browsable(true)]
		public string Url { get => url; set => url = value; }

		protected override object GetValue(SetupContext context, object oldValue) {
			var path = context.ResolvePath(Url);

			context.Log.Debug($"Loading text from {path} ...");

			// File.OpenText decodes as UTF-8, and the using block closes the reader even if
			// ReadToEnd throws; a missing file throws to the caller.
			using (var sr = File.OpenText(path)) {
				return sr.ReadToEnd();
			}
		}

		public override string ToString() {
			return Url;
		}
	}
}
