/*
 * Runs the nested actions once per web produced by a subclass's GetWebs and combines each per-web
 * result into one. A failure while fetching the webs returns an error result. A failure during
 * enumeration ends the loop and is added as an error. Each web is disposed after its run, so the
 * loop owns the webs it is handed.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Conditions;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	/// <summary>
	/// Loops through webs and executes the subactions for each of them.
	/// </summary>
	public abstract class LoopWebsSetupAction : CompositeSetupAction
	{
		internal LoopWebsSetupAction(string name) : base(name)
		{
		}

		/// <summary>
		/// Gets or sets condition that filters each web by evaluation.
		/// </summary>
		[Browsable(true)]
		public ICondition IncludeWeb
		{
			get;
			set;
		}

		[Browsable(true)]
		public string Template
		{
			get;
			set;
		}

		[Browsable(true)]
		public bool IncludeApp
		{
			get;
			set;
		}

		protected abstract IEnumerable<SPWeb> GetWebs(SetupContext ctx);

		protected override SetupActionResult ExecuteLoop(SetupContext ctx)
		{
			SetupActionResult result = null;

			IEnumerable<SPWeb> webs = null;
			try
			{
				// An exception from GetWebs stops the action before any web is touched.
				webs = this.GetWebs(ctx);
			}
			catch (Exception ex)
			{
				ctx.Log.Error(string.Format("Failed to get lists in action {0}", this.ActionName), ex);
				return SetupActionResult.CreateError(ex.Message);
			}

			if (webs != null)
			{
				try
				{
					int index = 0;
					foreach (var web in webs)
					{
						index++;

						result = SetupActionResult.Combine(result, this.RunForWeb(ctx, web));
					}
				}
				catch (Exception ex)
				{
					// An exception here skips the remaining webs but keeps the results gathered so
					// far.
					result = SetupActionResult.Combine(result, SetupActionResult.CreateError(ex.Message));
				}
			}
			else
			{
				ctx.Log.Info(string.Format("No Webs in {0} found", this.ActionName));
			}

			return result;
		}


		protected virtual bool IsIncluded(SetupContext ctx, SPWeb web)
		{
			// exclude app webs
			bool includeApp = this.IncludeApp;
			if (!includeApp && web.IsAppWeb)
				return false;

			// Filter web via template

			string webTemplateName = null;
			// An empty Template means no filter (id -1). Digits compare WebTemplateId; any other
			// text compares the template name, ignoring case. For "STS", TryParse fails, leaving
			// id 0 and name "STS"; for "53" the id becomes 53.
			int webTemplateId = 0;


			// check template by id
			if (webTemplateId == 0)
			{
				if (!string.IsNullOrEmpty(this.Template))
				{
					if (!int.TryParse(this.Template, out webTemplateId))
					{
						webTemplateName = this.Template;
					}
				}
				else
				{
					webTemplateId = -1;
				}
			}

			// Ids of zero or below never filter, so a Template of "0" lets every web through.
			if ((webTemplateId > 0 && web.WebTemplateId != webTemplateId)
				|| (webTemplateName != null && !string.Equals(web.WebTemplate, webTemplateName, StringComparison.OrdinalIgnoreCase)))
			{
				return false;
			}

			if (this.IncludeWeb == null)
				return true;

			// The IncludeWeb condition is checked in a context bound to the candidate web.
			SetupContext wctx = new SetupContext(ctx, web);
			return wctx.Check(this.IncludeWeb);
		}

		private SetupActionResult RunForWeb(SetupContext ctx, SPWeb web)
		{
			if (ctx.Log.IsInfoEnabled)
			{
				ctx.Log.Info(string.Format("Run for web '{0}' ... ", web.ServerRelativeUrl));
			}


			SetupActionResult result = null;
			var webId = web.ID;
			var webTitle = web.Title;

			SetupContext webctx = null;
			try
			{
				// A web deleted during the scan is skipped and leaves a null result for this web.
				webctx = new SetupContext(ctx, web);
				result = this.ExecuteSubactions(webctx);
			}
			catch (ObjectDeletedScanException)
			{
				// we hit a deleted web, ignoring
			}
			finally
			{
				// Disposal in finally runs even when the subactions throw.
				web.Dispose();
			}

			return result;
		}
	}
}
