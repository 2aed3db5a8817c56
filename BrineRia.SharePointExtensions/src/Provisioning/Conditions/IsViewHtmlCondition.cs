/*
 * Passes when the current view's Type string is exactly "HTML".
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
	/// This condition returns 'true' if the view is an HTML view
	/// </summary>
	[SetupCondition("IsHtmlView")]
	public sealed class IsViewHtmlCondition : ViewCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof(IsViewHtmlCondition));
		public IsViewHtmlCondition() : base("IsHtmlView") { }

		protected override bool CheckView(SetupContext ctx, SPView view)
		{
			bool retVal = false;
			// This is ordinal, case-sensitive equality, unlike the default branch of
			// IsViewTypeCondition, which ignores case. Views that IsViewTypeCondition reports as
			// EXPLORER, MERGEDOCS or RELINKDOCS all have type HTML and also pass here.
			retVal = view.Type == "HTML";
			return retVal;
		}
	}
}
