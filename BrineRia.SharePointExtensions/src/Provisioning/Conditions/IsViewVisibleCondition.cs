/*
 * Passes when the current view is not hidden, the inverse of IsViewHiddenCondition for any view
 * that is present.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	/// <summary>
	/// This condition returns 'true' if the view is not hidden
	/// </summary>
	[SetupCondition("IsViewVisible")]
	public sealed class IsViewVisibleCondition : ViewCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof (IsViewVisibleCondition));

		public IsViewVisibleCondition() : base("IsViewVisible") { }
		protected override bool CheckView(SetupContext ctx, SPView view)
		{
			bool retVal = false;
			// When the context holds no view, both this condition and IsViewHiddenCondition return
			// false, so the two are not complements in that case.
			retVal = !view.Hidden;
			return retVal;
		}
	}
}
