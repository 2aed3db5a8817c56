/*
 * Date values take a DateTime from the subclass, either local now or local midnight today. They
 * return it unchanged when no Format is set, otherwise as a string formatted with the context's
 * culture chosen by the Culture property.
 */
using System;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Values {
	public abstract class BaseDateValue : BaseValue {
		private string culture;
		private string format;

		public BaseDateValue(string name)
			: base(name) {
		}

		protected abstract DateTime GetDateTime(SetupContext ctx);

		[Browsable(true)]
		public string Culture { get => culture; set => culture = value; }
		[Browsable(true)]
		public string Format { get => format; set => format = value; }

		protected override object GetValue(SetupContext context, object oldValue) {
			var date = GetDateTime(context);

			if (Format == null) {
				return date;
			}

			// Format follows DateTime.ToString patterns, so "d" yields the culture's short date
			// pattern while "yyyy-MM-dd" gives the same text in any culture.
			var culture = context.GetCurrentCulture(Culture);

			return date.ToString(Format, culture);
		}
	}

	[SetupValue("Now")]
	public sealed class NowDateValue : BaseDateValue {
		public NowDateValue()
			: base("Now") {
		}

		protected override DateTime GetDateTime(SetupContext ctx) {
			return System.DateTime.Now;
		}
	}

	[SetupValue("Today")]
	public sealed class TodayDateValue : BaseDateValue {
		public TodayDateValue()
			: base("Today") {
		}

		protected override DateTime GetDateTime(SetupContext ctx) {
			return System.DateTime.Today;
		}
	}
}
