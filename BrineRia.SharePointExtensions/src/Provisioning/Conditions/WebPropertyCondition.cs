using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;
using System;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	/// <summary>
	/// This condition returns 'true' if the specified web property is equal or not to a value
	/// </summary>
	[SetupCondition("IsWebProperty")]
	[SetupCondition("WebPropertyEquals")]
	public sealed class WebPropertyCondition : BaseCondition
	{
		/// <summary>
		/// The class is registered under two names, yet the base name is always "IsWebProperty".
		/// </summary>
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof (WebPropertyCondition));
		public WebPropertyCondition() : base("IsWebProperty") { }

		private SetupProperty property;
		private SetupProperty propertyValue;
		private bool ignoreCase;

		[ComponentModel.Browsable(true)]
		public SetupProperty Property
		{
			get { return property; }
			set { property = value; }
		}

		/// <summary>
		/// Property to match (can be empty)
		/// </summary>
		[ComponentModel.Browsable(true)]
		public SetupProperty Value
		{
			get { return this.propertyValue; }
			set { this.propertyValue = value; }
		}

		/// <summary>
		/// Ignore case when testing for equality
		/// </summary>
		[ComponentModel.Browsable(true)]
		public bool IgnoreCase
		{
			get { return ignoreCase; }
			set { ignoreCase = value; }
		}

		/// <summary>
		/// Performs the checking
		/// </summary>
		/// <param name="ctx">Current context</param>
		/// <returns>True if check has passed</returns>
		public override bool Check(SetupContext ctx)
		{
			bool retVal = false;
			// Property and Value are evaluated in the context on every check.
			string propertyName = ctx.Eval(this.Property);
			string currentValue = ctx.Web.Properties[propertyName];

			// A null Value tests that the property is absent. An empty evaluated Value does not
			// match a missing property, because string.Equals(null, "") is false.
			if (this.Value == null)
			{
				retVal = currentValue == null;
			}
			else
			{
				// Ordinal comparison, optionally case-insensitive, with no culture rules.
				StringComparison sc = this.IgnoreCase ?
					StringComparison.OrdinalIgnoreCase :
					StringComparison.Ordinal;
				retVal = string.Equals(currentValue, ctx.Eval(this.Value), sc);
			}

			return retVal;
		}
	}
}
