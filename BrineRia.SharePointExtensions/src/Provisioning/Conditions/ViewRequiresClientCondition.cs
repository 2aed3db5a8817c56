/*
 * Passes when the current view's RequiresClientIntegration flag is set.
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
	/// This condition returns 'true' if the view requires client integration
	/// </summary>
	[SetupCondition("ViewRequiresClient")]
	public sealed class ViewRequiresClientCondition : ViewCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof(ViewRequiresClientCondition));
		public ViewRequiresClientCondition() :base("ViewRequiresClient") { }

		protected override bool CheckView(SetupContext ctx, SPView view)
		{
			bool retVal = false;
			// IsViewTypeCondition treats a read-only HTML view with this flag as an EXPLORER view.
			// This condition checks the flag alone, whatever the view type.
			retVal = view.RequiresClientIntegration;
			return retVal;
		}
	}
}
