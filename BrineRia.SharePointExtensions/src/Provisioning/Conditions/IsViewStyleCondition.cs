/*
 * Passes when the current view's StyleID matches Style, comparing the two as strings.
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
	/// This condition returns 'true' if the view has the specified style
	/// </summary>
	[SetupCondition("IsViewStyle")]
	public sealed class IsViewStyleCondition : ViewCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof(IsViewStyleCondition));
		public IsViewStyleCondition() : base("IsViewStyle") { }

		private string style;

		[ComponentModel.Browsable(true)]
		public string Style
		{
			get { return style; }
			set { style = value; }
		}

		protected override bool CheckView(SetupContext ctx, SPView view)
		{
			bool retVal = false;
			// An empty or null Style selects views without a style: a view whose StyleID is null
			// or empty passes, and any other view fails.
			if (string.IsNullOrEmpty(Style))
			{
				retVal = string.IsNullOrEmpty(view.StyleID);
			}
			else
			{
				// Otherwise this is an ordinal, case-sensitive match. For example, Style "0"
				// passes only a view whose StyleID is "0".
				retVal = view.StyleID == Style;
			}
			return retVal;
		}
	}
}
