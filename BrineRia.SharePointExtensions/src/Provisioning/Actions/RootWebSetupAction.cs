/*
 * Runs the nested actions against the site's root web inside UnsafeUpdates.Run, using a context
 * bound to that web. The lambda stores the subactions' result for return.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	[SetupAction("RootWeb")]
	public sealed class RootWebSetupAction : CompositeSetupAction
	{
		public RootWebSetupAction()
			: base("Web")
		{
		}

		protected override bool RequiresActions => true;

		protected override SetupActionResult ExecuteLoop(SetupContext ctx)
		{
			SetupActionResult result = null;

			SPWeb rootWeb = ctx.Site.RootWeb;
			UnsafeUpdates.Run(rootWeb, () =>
			{
				SetupContext webctx = new SetupContext(ctx, rootWeb, null);
				result = this.ExecuteSubactions(webctx);
			});

			return result;
		}
	}
}
