/*
 * Sets a web's master page and custom master page from two optional setup properties. Each
 * property that is set is evaluated, resolved to a URL, and compared case-insensitively with the
 * web's current value. Resolution maps the DEFAULT keyword to a built-in master chosen by web
 * template and site compatibility level. It also rewrites a ~mpcatalog/ prefix to ~list/ against
 * the master page catalog. The web is saved once, only if at least one of the two values changed;
 * otherwise the result is Skipped.
 */
using System;
using BrineRia.Common.Utils;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	[SetupAction("Masterpage")]
	public sealed class MasterpageSetupAction : SetupAction
	{
		private SetupProperty masterUrl;

		private SetupProperty customMasterUrl;

		public MasterpageSetupAction()
		{
		}

		[System.ComponentModel.Browsable (true)]
		public SetupProperty MasterUrl
		{
			get { return masterUrl; }
			set { masterUrl = value; }
		}

		[System.ComponentModel.Browsable (true)]
		public SetupProperty CustomMasterUrl
		{
			get { return customMasterUrl; }
			set { customMasterUrl = value; }
		}

		protected override SetupActionResult Execute(SetupContext ctx)
		{
			var web = ctx.Web;
			bool applied = false;
			string message = null;

			// A null property leaves that master URL untouched rather than clearing it.
			if (MasterUrl != null)
			{
				string masterUrl = ResolveMasterpage(ctx, MasterUrl);
				if (!masterUrl.Equals(web.MasterUrl, StringComparison.OrdinalIgnoreCase))
				{
					web.MasterUrl = masterUrl;
					applied = true;
				}
			}

			if (CustomMasterUrl != null)
			{
				string customMasterUrl = ResolveMasterpage(ctx, CustomMasterUrl);
				if (!customMasterUrl.Equals(web.CustomMasterUrl, StringComparison.OrdinalIgnoreCase))
				{
					web.CustomMasterUrl = customMasterUrl;
					applied = true;
				}
			}

			if (applied)
			{
				UnsafeUpdates.Restore(web, () => web.Update());

				// The message formats the two property objects as given, not the resolved URLs.
				message = string.Format("Masterpage {0}/Custom Masterpage {1} applied", MasterUrl, CustomMasterUrl);
			}

			SetupResultLevel resultLevel = SetupResultLevel.Skipped;
			if (applied)
			{
				resultLevel = SetupResultLevel.Succeeded;
			}

			return SetupActionResult.Create(resultLevel, message);
		}

		private string ResolveMasterpage(SetupContext ctx, SetupProperty urlProperty)
		{
			return ResolveMasterpage(ctx, ctx.Eval(urlProperty));
		}

		/// <summary>
		/// Two overloads split the work: the first evaluates the property, and this one turns the
		/// resulting string into a catalog-resolved URL.
		/// </summary>
		private string ResolveMasterpage(SetupContext ctx, string url)
		{
			string result = url;
			// The DEFAULT match is case-sensitive. At compatibility level 15 or higher the result
			// is seattle.master for any template. Below 15, template 2 gets mwsdefaultv4.master
			// and every other template gets v4.master.
			if (result.Equals("DEFAULT"))
			{
				if (ctx.Web.WebTemplateId == 2)
				{
					result = (ctx.Site.CompatibilityLevel < 15 ? "~list/mwsdefaultv4.master" : "~list/seattle.master");
				}
				else
				{
					result = (ctx.Site.CompatibilityLevel < 15 ? "~list/v4.master" : "~list/seattle.master");
				}
			}
			SPList catalog = ctx.Web.GetCatalog(SPListTemplateType.MasterPageCatalog);
			if (result.StartsWith("~mpcatalog/"))
			{
				// Substring(11) drops the 11-character "~mpcatalog/" prefix, so
				// "~mpcatalog/custom.master" becomes "~list/custom.master" before it is resolved
				// against the catalog.
				result = "~list/" + result.Substring(11);
			}
			result = SharePointUtility.ResolvePrefixedUrl(ctx.Web, catalog, result);
			return result;
		}
	}
}
