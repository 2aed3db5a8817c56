/*
 * Base for conditions on a single web part: Check takes the web part held by the setup context,
 * returns false when there is none, and otherwise hands it to CheckWebPart.
 */
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using ComponentModel = System.ComponentModel;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	public abstract class WebPartCondition : BaseCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof(WebPartCondition));

		protected WebPartCondition(string name) : base(name) { }

		public override bool Check(SetupContext ctx)
		{
			WebPart webpart = GetWebPart(ctx);
			if (webpart == null)
			{
				return false;
			}

			return CheckWebPart(ctx, webpart);
		}

		protected abstract bool CheckWebPart(SetupContext ctx, WebPart webpart);

		protected WebPart GetWebPart(SetupContext ctx)
		{
			return (WebPart)ctx.GetSubobjectOfType(typeof(WebPart));
		}

		/// <summary>
		/// Returns the runtime type's full name, namespace included. A subclass of a web part class
		/// therefore reports its own name rather than its base's.
		/// </summary>
		protected string GetWebPartTypeName(WebPart webpart)
		{
			return webpart.GetType().FullName;
		}
	}
}
