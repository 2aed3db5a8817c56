/*
 * Narrows view conditions to the view's CAML query text: CheckView reads view.Query and passes the
 * string to CheckQuery.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	/// <summary>
	/// Abstract base class for conditions on the view query
	/// </summary>
	public abstract class ViewQueryCondition : ViewCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof(ViewQueryCondition));

		protected ViewQueryCondition(string name) : base(name) { }

		protected override bool CheckView(SetupContext ctx, SPView view)
		{
			bool retVal = false;
			// The filtered, grouped and sorted conditions call Contains on this string directly.
			// They therefore expect a non-null query.
			retVal = CheckQuery(ctx, view.Query);
			return retVal;
		}

		protected abstract bool CheckQuery(SetupContext ctx, string query);
	}
}
