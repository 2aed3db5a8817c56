/*
 * Passes when the current view's CAML query contains a Where element, found by a plain substring
 * test on the query text.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using System;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	/// <summary>
	/// This condition returns 'true' if the view query contains a filter
	/// </summary>
	[SetupCondition("IsViewFiltered")]
	public sealed class IsViewFilteredCondition : ViewQueryCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof(IsViewFilteredCondition));

		public IsViewFilteredCondition() : base("IsViewFiltered") { }

		protected override bool CheckQuery(SetupContext ctx, string query)
		{
			bool retVal = false;
			// The test is ordinal and case-sensitive. The tag is matched without its closing
			// bracket, so any tag that starts with "<Where" counts.
			retVal = query.Contains("<Where");
			return retVal;
		}
	}
}
