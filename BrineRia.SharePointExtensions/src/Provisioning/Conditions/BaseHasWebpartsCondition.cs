/*
 * Decides whether a page meets a web part test by finding a web part manager for whatever the
 * setup context currently holds. Check tries, in order, a manager already held by the context,
 * then a file, then a view, whose server-relative URL is opened through the context web. For a
 * file or a view, a Shared-scope manager is opened locally, passed to the abstract CheckWebParts
 * overload, and disposed together with its web afterwards. Subclasses only count or match the web
 * parts. Any exception while opening or scanning is logged and yields false.
 */
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;
using System;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{

	public abstract class BaseHasWebpartsCondition : BaseCondition
	{
		protected BaseHasWebpartsCondition(string name) : base(name) { }

		/// <summary>
		/// Performs the checking
		/// </summary>
		/// <param name="ctx">Current context</param>
		/// <returns>True if check has passed</returns>
		public override bool Check(SetupContext ctx)
		{
			// Stays false when the context holds none of the three objects, so a missing page
			// fails the condition.
			bool retVal = false;
			SPLimitedWebPartManager wpmgr = (SPLimitedWebPartManager)ctx.GetSubobjectOfType(typeof(SPLimitedWebPartManager));

			if (wpmgr != null)
			{
				retVal = this.CheckWebParts(ctx, wpmgr);
			}
			else
			{
				SPFile file = ctx.GetSubobject<SPFile>();

				if (file != null)
				{
					retVal = this.CheckWebParts(ctx, file);
				}
				else
				{
					SPView view = ctx.GetSubobject<SPView>();

					if (view != null)
						retVal = this.CheckWebParts(ctx, view.ServerRelativeUrl);
				}
			}

			return retVal;
		}

		private bool CheckWebParts(SetupContext ctx, SPFile file)
		{
			bool retVal = false;
			SPLimitedWebPartManager wpmgr = null;

			try
			{
				// Shared scope reads the page as all users see it, not one user's personalized
				// version.
				wpmgr = file.GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared);
				retVal = this.CheckWebParts(ctx, wpmgr);
			}
			catch (System.Exception ex)
			{
				if (ctx.Log.IsWarnEnabled)
				{
					ctx.Log.Error(string.Format("Failed to scan webparts on page {0}. {1}", file.Url, ex.Message));
				}
			}
			finally
			{
				// Only a manager opened in this method is released here. A manager handed over by
				// the context in Check is not disposed by this class.
				if (wpmgr != null)
				{
					wpmgr.Web.Dispose();
					wpmgr.Dispose();
				}
			}

			return retVal;
		}

		private bool CheckWebParts(SetupContext ctx, string url)
		{
			bool retVal = false;
			SPLimitedWebPartManager wpmgr = null;

			try
			{
				wpmgr = ctx.Web.GetLimitedWebPartManager(url, System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared);
				retVal = this.CheckWebParts(ctx, wpmgr);
			}
			catch (System.Exception ex)
			{
				if (ctx.Log.IsWarnEnabled)
				{
					ctx.Log.Error(string.Format("Failed to scan webparts on page {0}. {1}", url, ex.Message));
				}
			}
			finally
			{
				if (wpmgr != null)
				{
					wpmgr.Web.Dispose();
					wpmgr.Dispose();
				}
			}

			return retVal;
		}

		protected abstract bool CheckWebParts(SetupContext ctx, SPLimitedWebPartManager wpm);
	}
}
