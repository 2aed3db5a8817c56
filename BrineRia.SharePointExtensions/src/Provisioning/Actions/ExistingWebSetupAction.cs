/*
 * Runs nested setup actions inside an existing subweb of the context web, found by its evaluated
 * Url. A missing or unreachable subweb gives a warning result instead of being created. The subweb
 * is disposed after its subactions finish.
 */
using System;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	[SetupAction("ExistingWeb")]
	public sealed class ExistingWebSetupAction : CompositeSetupAction
	{
		public ExistingWebSetupAction()
			: base("ExistingWeb")
		{
		}

		[Browsable(true)]
		public SetupProperty Url
		{
			get;
			set;
		}

		/// <summary>
		/// Nested actions are demanded only when no Url is configured.
		/// </summary>
		protected override bool RequiresActions => this.Url == null;

		protected override SetupActionResult ExecuteLoop(SetupContext ctx)
		{
			return this.ExecuteForExistingSubweb(ctx);
		}

		private SetupActionResult ExecuteForExistingSubweb(SetupContext ctx)
		{
			string url = ctx.Eval(this.Url);
			return this.ExecuteForExistingSubweb(ctx, url);
		}

		private SetupActionResult ExecuteForExistingSubweb(SetupContext ctx, string url)
		{
			SetupActionResult result = null;
			// TryGetSubweb may return null; a using block on null skips disposal without error.
			using (var subweb = this.TryGetSubweb(ctx, url))
			{
				if (subweb == null)
				{
					result = SetupActionResult.CreateWarning("Subweb missing");
				}
				else
				{
					UnsafeUpdates.Run(subweb, () =>
					{
						SetupContext webctx = new SetupContext(ctx, subweb, null);
						result = this.ExecuteSubactions(webctx);
					});
				}
			}

			return result;
		}


		private SPWeb TryGetSubweb(SetupContext ctx, string webUrl)
		{
			SPWebCollection subwebs = ctx.Web.GetSubwebsForCurrentUser();

			if (subwebs == null)
				return null;
			// The name must exactly match an entry in the current user's subweb names, so a web
			// the user cannot see counts as missing.
			if (Array.IndexOf(subwebs.Names, webUrl) < 0)
				return null;

			return subwebs[webUrl];
		}
	}
}
