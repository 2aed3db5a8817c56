using Microsoft.SharePoint;
using System;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Conditions;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	/// <summary>
	/// Opens the current web as system account and executes the subactions in it, if elevation is required and allowed.
	/// </summary>
	/// <example>
	/// <Action Type="ElevatedWeb">
	/// <Actions>
	/// <Action Type="Lists" />
	/// </Actions>
	/// </Action>
	/// </example>
	[SetupAction("ElevatedWeb")]
	public sealed class ElevatedWebSetupAction : CompositeSetupAction
	{
		public ElevatedWebSetupAction()
			: base("ElevatedWeb")
		{
		}

		protected override bool RequiresActions => true;

		[Browsable(true)]
		public ICondition Required
		{
			get;
			set;
		}

		protected override SetupActionResult ExecuteLoop(SetupContext ctx)
		{
			// Check gets true as its fallback here, so with no Required condition set the action
			// takes the elevating branch.
			bool required = ConditionUtility.Check(this.Required, ctx, true);

			SetupActionResult result = null;
			if (required)
			{
				// Policy that web elevation must be allowed explicitly.
				if (ctx.Options == null || ctx.Options.AllowElevated == null)
					throw new SetupException("Elevating web without condition not allowed. ");

				// AllowElevated is checked with false as its fallback, so elevation goes ahead
				// only when that condition passes.
				if (!ConditionUtility.Check(ctx.Options.AllowElevated, ctx, false))
				{
					var msg = ConditionUtility.GetMessage(ctx.Options.AllowElevated, ctx);
					throw new SetupException("Elevating web not allowed. " + msg);
				}

				// The elevated context is disposed once the subactions finish, so they must not
				// keep the web they get from subctx.
				using (var webctx = SharePointContext.OpenAsSystem(ctx.Site, ctx.Web))
				{
					ctx.Log.Info(string.Format("Open Web as elevated: {0}", webctx.WebUrl));
					SetupContext subctx = new SetupContext(ctx, webctx);
					result = this.ExecuteSubactions(subctx);
				}
			}
			else
			{
				// condition did not fit, just use the current context
				SetupContext subctx = new SetupContext(ctx, (SPWeb)null, null);
				// Without elevation the subactions run in a child context that passes no other
				// web.
				result = this.ExecuteSubactions(subctx);
			}
			return result;
		}
	}
}
