using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	/// <summary>
	/// This condition returns 'true' if the view is hidden and has no title (a web part view)
	/// </summary>
	[SetupCondition("IsViewForWebpart")]
	public sealed class IsWebPartViewCondition : ViewCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof(IsWebPartViewCondition));
		public IsWebPartViewCondition() :base("IsViewForWebpart") { }

		protected override bool CheckView(SetupContext ctx, SPView view)
		{
			bool retVal = false;
			// Both tests are required. A hidden view with a title, or a visible view without one,
			// does not count.
			retVal = view.Hidden && string.IsNullOrEmpty(view.Title);
			return retVal;
		}
	}
}
