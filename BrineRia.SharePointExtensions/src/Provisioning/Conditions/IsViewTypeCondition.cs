/*
 * Passes when the current view is of the kind named by Type, which defaults to "HTML".
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	/// <summary>
	/// This condition returns 'true' if the view is of the specified type
	/// </summary>
	[SetupCondition("IsViewType")]
	public sealed class IsViewTypeCondition : ViewCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof(IsViewTypeCondition));
		private string type = "HTML";

		public IsViewTypeCondition() : base("IsViewType") { }

		[ComponentModel.Browsable(true)]
		public string Type
		{
			get { return type; }
			set { type = value; }
		}

		protected override bool CheckView(SetupContext ctx, SPView view)
		{
			bool retVal = false;

			// Three names are derived from other view properties rather than from the Type string,
			// and all three also require view type "HTML". The switch matches these names
			// case-sensitively.
			switch (Type)
			{
				case "EXPLORER":
					retVal = view.Type == "HTML" && view.RequiresClientIntegration && view.ReadOnlyView;
					break;
				case "MERGEDOCS":
					retVal = view.Type == "HTML" && view.ToolbarTemplateName == "MergeToolBar";
					break;
				case "RELINKDOCS":
					retVal = view.Type == "HTML" && view.ToolbarTemplateName == "RelinkToolBar";
					break;
				default:
					// Any other name is compared with view.Type ignoring case, so "calendar"
					// matches a view whose type is "CALENDAR".
					retVal = Type.Equals(view.Type, System.StringComparison.OrdinalIgnoreCase);
					break;
			}
			return retVal;
		}
	}
}
