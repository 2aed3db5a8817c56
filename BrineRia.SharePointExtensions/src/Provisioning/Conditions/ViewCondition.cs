/*
 * Base for conditions on a single view: Check fetches the SPView held by the setup context and
 * hands it to the subclass's CheckView.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	public abstract class ViewCondition : BaseCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof(ViewCondition));

		protected ViewCondition(string name) : base(name) { }

		/// <summary>
		/// Performs the checking
		/// </summary>
		/// <param name="ctx">Current context</param>
		/// <returns>True if check has passed</returns>
		public override bool Check(SetupContext ctx)
		{
			bool retVal = false;
			SPView view = GetView(ctx);

			// Returning false here means every CheckView override can assume a non-null view. A
			// missing view fails the condition rather than throwing.
			if (view == null)
				return false;

			retVal = CheckView(ctx, view);

			return retVal;
		}

		protected abstract bool CheckView(SetupContext ctx, SPView view);

		protected SPView GetView(SetupContext ctx)
		{
			return (SPView)ctx.GetSubobjectOfType(typeof(SPView));
		}
	}
}
