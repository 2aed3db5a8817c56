/*
 * Culture values resolve a CultureInfo in the subclass and then project it by the Format property.
 * CurrentCultureValue asks the context for its culture, and CultureValue derives the culture from
 * the incoming old value, falling back to the context's culture.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Values {
	public abstract class BaseCultureValue : BaseValue {
		private string culture;
		private string format;

		public BaseCultureValue(string name)
			: base(name) {
		}

		[Browsable(true)]
		public string Culture { get => culture; set => culture = value; }
		[Browsable(true)]
		public string Format { get => format; set => format = value; }

		protected override object GetValue(SetupContext context, object oldValue) {
			CultureInfo culture = this.GetCulture(context, oldValue);

			if (Format == null) {
				return culture;
			}

			// Format is matched case-insensitively; for en-US, "lcid" gives 1033, "2" or "ISO2"
			// gives "en", "ISO3" gives "eng", "DISPLAY" gives "en-US", and any other format falls
			// through to the two-letter name.
			switch (Format.ToUpper()) {
				case "LCID":
					return culture.LCID;
				case "2":
				case "ISO2":
					return culture.TwoLetterISOLanguageName;
				case "ISO3":
					return culture.ThreeLetterISOLanguageName;
				case "DISPLAY":
					return culture.Name;
			}

			return culture.TwoLetterISOLanguageName;
		}

		protected abstract CultureInfo GetCulture(SetupContext ctx, object defaultCulture);
	}

	[SetupValue("CurrentCulture")]
	public sealed class CurrentCultureValue : BaseCultureValue {
		public CurrentCultureValue() : base("CurrentCulture") {

		}

		protected override CultureInfo GetCulture(SetupContext ctx, object defaultCulture) {
			return ctx.GetCurrentCulture(Culture);
		}
	}


	[SetupValue("Culture")]
	public sealed class CultureValue : BaseCultureValue {
		public CultureValue()
			: base("Culture") {
		}

		protected override CultureInfo GetCulture(SetupContext ctx, object defaultCulture) {
			CultureInfo result = null;

			// An old value of 1031 resolves by LCID to de-DE, and a string resolves by culture
			// name; an unknown name or id throws from GetCultureInfo rather than falling back.
			if (defaultCulture != null) {
				if (defaultCulture is CultureInfo) {
					result = (CultureInfo)defaultCulture;
				} else if (defaultCulture is int) {
					result = CultureInfo.GetCultureInfo((int)defaultCulture);
				} else {
					result = CultureInfo.GetCultureInfo(defaultCulture.ToString());
				}
			}

			if (result == null) {
				result = ctx.GetCurrentCulture(Culture);
			}

			return result;
		}
	}
}
