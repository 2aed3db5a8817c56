/*
 * Either updates the context web, or finds or creates a subweb named by Url, then runs the nested
 * actions in that web. An existing web gets its template applied if it is still unprovisioned, and
 * its title and description are synced. A new subweb is created with the evaluated settings. A
 * subweb opened here is disposed when its subactions finish.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;
using System;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Conditions;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	[SetupAction("Web")]
	public sealed class WebSetupAction : CompositeSetupAction
	{
		public WebSetupAction()
			: base("Web")
		{
		}

		[Browsable(true)]
		public SetupProperty Url
		{
			get;
			set;
		}

		[Browsable(true)]
		public SetupProperty Title
		{
			get;
			set;
		}

		[Browsable(true)]
		public SetupProperty Template
		{
			get;
			set;
		}

		[Browsable(true)]
		public SetupProperty Language
		{
			get;
			set;
		}

		[Browsable(true)]
		public SetupProperty Description
		{
			get;
			set;
		}

		[Browsable(true)]
		public ICondition UniquePermissions
		{
			get;
			set;
		}

		/// <summary>
		/// Without a Url the action works on the current web and needs nested actions.
		/// </summary>
		protected override bool RequiresActions => this.Url == null;


		protected override SetupActionResult ExecuteLoop(SetupContext ctx)
		{
			var subweburl = this.Url;
			if (subweburl == null)
			{
				return this.ExecuteForCurrentWeb(ctx);
			}
			else
			{
				return this.ExecuteForNewSubweb(ctx);
			}
		}

		private SetupActionResult ExecuteForNewSubweb(SetupContext ctx)
		{
			string webUrl = ctx.Eval(this.Url);
			return this.ExecuteForNewSubweb(ctx, webUrl);
		}

		private SetupActionResult ExecuteForNewSubweb(SetupContext ctx, string url)
		{
			SetupActionResult result = null;
			SPWeb subweb = null;
			try
			{
				subweb = this.TryGetSubweb(ctx, url);
				if (subweb == null)
				{
					// A new subweb is created with its title, description and template in one
					// call, so UpdateSubweb runs only for an existing one.
					subweb = this.CreateSubweb(ctx, url);
				}
				else
				{
					this.UpdateSubweb(ctx, subweb, applyTemplateIfRequired: true);
				}

				UnsafeUpdates.Run(subweb, () =>
				{
					SetupContext webctx = new SetupContext(ctx, subweb, null);
					result = this.ExecuteSubactions(webctx);
				});
			}
			finally
			{
				// Disposing in finally also covers failures during creation or in the subactions.
				if (subweb != null)
				{
					subweb.Dispose();
				}
			}

			return result;
		}

		private SetupActionResult ExecuteForCurrentWeb(SetupContext ctx)
		{
			this.UpdateSubweb(ctx, ctx.Web, applyTemplateIfRequired: true);

			return this.ExecuteSubactions(ctx);
		}


		private bool UpdateSubweb(SetupContext ctx, SPWeb web, bool applyTemplateIfRequired)
		{
			bool updateRequired = false;

			// The template is applied only to an unprovisioned web, and only when Template is set.
			if (applyTemplateIfRequired && (this.Template != null && !web.Provisioned))
			{
				var webTemplate = this.GetWebTemplate(ctx);
				ctx.Log.Info(string.Format("Applying template {0} ...", webTemplate));

				bool isContextWeb = web == ctx.Web;
				web.ApplyWebTemplate(webTemplate);
				// After the template is applied the context is reopened. When the target was the
				// context web, the local reference is switched to the reopened one so that later
				// writes use it.
				ctx.Reopen();
				if (isContextWeb)
				{
					web = ctx.Web;
				}
			}

			string title = null;

			if (this.Title != null)
			{
				title = ctx.Eval(this.Title);
			}
			else if (this.Url != null)
			{
				// Without a Title the evaluated Url serves as the title, so a subweb "team" gets
				// the title "team".
				title = ctx.Eval(this.Url);
			}

			CultureUtilityEx.RunWithWebCulture(ctx, () =>
			{
				if (title != null)
				{
					if (web.Title != title)
					{
						web.Title = title;
						updateRequired = true;
					}
				}

				if (this.Description != null)
				{
					var description = ctx.Eval(this.Description);
					if (web.Description != description)
					{
						web.Description = description;
						updateRequired = true;
					}
				}
			});

			// Only a changed title or description triggers Update.
			if (updateRequired)
			{
				UnsafeUpdates.Restore(web, () =>
				{
					web.Update();
				});
			}
			return updateRequired;
		}

		private SPWeb CreateSubweb(SetupContext ctx, string url)
		{
			SPWeb baseWeb = ctx.Web;
			SPWeb subWeb = null;

			UnsafeUpdates.Run(ctx.Site, baseWeb, () =>
			{
				// Language defaults to the parent web's language, and the unique permissions check
				// defaults to false.
				var language = ctx.Eval(this.Language, baseWeb.Language);
				var title = ctx.Eval(this.Title);
				var webTemplate = this.GetWebTemplate(ctx);
				var uniquePermissions = ctx.Check(this.UniquePermissions, false);

				try
				{
					// Any failure is logged and rethrown as a SetupException, keeping the original
					// as the inner exception.
					subWeb = baseWeb.Webs.Add(url, title, ctx.Eval(this.Description), language, webTemplate, uniquePermissions, useExisting: false);
				}
				catch (Exception ex)
				{
					ctx.Log.Error("Failed to create subweb");
					throw new SetupException("Failed to create subweb", ex);
				}
			});
			return subWeb;
		}

		private SPWeb TryGetSubweb(SetupContext ctx, string webUrl)
		{
			SPWebCollection subwebs = ctx.Web.GetSubwebsForCurrentUser();

			if (subwebs == null)
				return null;
			// Only subwebs that are visible to the current user and match the name exactly are
			// found; otherwise the caller creates a new one.
			if (Array.IndexOf(subwebs.Names, webUrl) < 0)
				return null;

			return subwebs[webUrl];
		}


		private string GetWebTemplate(SetupContext ctx)
		{
			// A null evaluated Template falls back to "STS#1".
			return ctx.Eval(this.Template) ?? "STS#1";
		}




		private void AddToQuickLaunch(SPWeb web)
		{
			AddToQuickLaunch(web, web.ParentWeb);
		}

		private void AddToQuickLaunch(SPWeb web, SPWeb parentWeb)
		{
			var node = new SPNavigationNode(web.Title, web.ServerRelativeUrl);

			var relatedHeading = SPQuickLaunchHeading.Sites;
			parentWeb.Navigation.AddToQuickLaunch(node, relatedHeading);
		}

		private void AddToTopNav(SPWeb web)
		{
			AddToTopNav(web, web.ParentWeb);
		}

		private void AddToTopNav(SPWeb web, SPWeb parentWeb)
		{
			if (parentWeb.Navigation.UseShared)
				return;

			var nodes = parentWeb.Navigation.TopNavigationBar;

			if (nodes != null)
			{
				var node = new SPNavigationNode(web.Title, web.ServerRelativeUrl);
				try
				{
					nodes.AddAsLast(node);
				}
				catch (SPException)
				{
				}
			}
		}
	}
}
