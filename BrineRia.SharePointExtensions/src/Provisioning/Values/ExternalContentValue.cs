/*
 * Reads the file at Url, resolved through the context, and returns its raw contents as bytes via
 * IOUtility, ignoring the old value.
 */
using System.ComponentModel;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Values {
	[SetupValue("ExternalContent")]
	[DefaultProperty("Url")]
	public sealed class ExternalContentValue : BaseValue {
		private string url;

		public ExternalContentValue()
			: base("ExternalContent") {
		}


		[Browsable(true)]
		public string Url { get => url; set => url = value; }

		/// <summary>
		/// The file is read again on every evaluation; nothing is cached.
		/// </summary>
		protected override object GetValue(SetupContext context, object oldValue) {
			var path = context.ResolvePath(Url);

			context.Log.Debug($"Loading content from {path} ...");
			return IOUtility.ReadAsByte(path);
		}

		public override string ToString() {
			return Url;
		}
	}
}
