/*
 * Passes when the web part in the context is not closed.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using System.Web.UI.WebControls.WebParts;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	[SetupCondition("IsWebPartVisible")]
	public sealed class IsWebPartVisibleCondition : WebPartCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof(IsWebPartVisibleCondition));
		public IsWebPartVisibleCondition() : base("IsWebPartVisible") { }

		protected override bool CheckWebPart(SetupContext ctx, WebPart webpart)
		{
			bool retVal = false;
			// Visible here means only "not closed". The Hidden property is not read, so a hidden
			// web part that is open passes.
			retVal = !webpart.IsClosed;
			return retVal;
		}
	}
}
