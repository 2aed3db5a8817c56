/*
 * Applies a template to the context web and reports a change only when the call succeeds. A
 * failure is logged, not thrown.
 */
using System;
using System.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.WebPartPages;
using BrineRia.SharePointExtensions.Provisioning.Engine;


namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	/// <summary>
	/// Applies a web template to the web.
	/// </summary>
	[SetupAction("WebTemplate")]
	public sealed class WebTemplateSetupAction : SetupAction
	{
		public WebTemplateSetupAction() : base("WebTemplate")
		{
		}


		[Browsable(true)]
		public SetupProperty Template
		{
			get;
			set;
		}

		protected override bool IsRequired(SetupContext ctx)
		{
			// A web whose WebTemplate is empty is skipped; otherwise the base class decides.
			if (string.IsNullOrEmpty(ctx.Web.WebTemplate))
				return false;

			return base.IsRequired(ctx);
		}

		protected override SetupActionResult Execute(SetupContext ctx)
		{
			bool changed = this.ApplyTemplate(ctx, ctx.Web);

			return SetupActionResult.Create(changed);
		}


		private bool ApplyTemplate(SetupContext ctx, SPWeb web)
		{
			string template = ctx.Eval(this.Template);

			bool updated = false;
			try
			{
				// updated is set only after ApplyWebTemplate returns, so a failed apply yields no
				// change and later actions keep running.
				web.ApplyWebTemplate(template);
				updated = true;
			}
			catch (Exception ex)
			{
				// this is not a critical error.
				ctx.Log.Error(string.Format("Failed to apply template {0}. {1}", template, ex.Message), ex);
			}

			return updated;
		}

	}
}
