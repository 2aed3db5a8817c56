/*
 * Passes when the title of the view already in the context equals Title exactly. Unlike
 * HasViewCondition, it does not look the view up in a list.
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
	/// This condition returns 'true' if the view has the specified title
	/// </summary>
	[SetupCondition("IsViewTitle")]
	public sealed class IsViewTitleCondition : ViewCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof(IsViewTitleCondition));
		public IsViewTitleCondition() : base("IsViewTitle") { }

		private string title;

		[ComponentModel.Browsable(true)]
		public string Title
		{
			get { return title; }
			set { title = value; }
		}

		protected override bool CheckView(SetupContext ctx, SPView view)
		{
			bool retVal = false;
			// The comparison is ordinal and case-sensitive. A null Title matches only a view whose
			// title is null, and an empty Title does not match a null title.
			retVal = view.Title == Title;
			return retVal;
		}
	}
}
