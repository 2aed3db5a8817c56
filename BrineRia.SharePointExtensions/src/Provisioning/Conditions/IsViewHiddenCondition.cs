/*
 * Passes when the current view's Hidden flag is set. The base class already returns false when the
 * context holds no view.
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
	/// This condition returns 'true' if the view is hidden
	/// </summary>
	[SetupCondition("IsViewHidden")]
	public sealed class IsViewHiddenCondition : ViewCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof (IsViewHiddenCondition));

		public IsViewHiddenCondition() : base("IsViewHidden") { }
		protected override bool CheckView(SetupContext ctx, SPView view)
		{
			bool retVal = false;
			// The opposite test is IsViewVisibleCondition, which returns the negated flag.
			retVal = view.Hidden;
			return retVal;
		}
	}
}
