/*
 * Passes when the current view's BaseViewID is one of a list of IDs given through BaseId.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using System;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	/// <summary>
	/// This condition returns 'true' if the view has one of the specified base view IDs
	/// </summary>
	[SetupCondition("IsViewBaseID")]
	public sealed class IsViewBaseIdCondition : ViewCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof(IsViewBaseIdCondition));
		public IsViewBaseIdCondition() : base("IsViewBaseID") { }

		private string[] baseIds;

		[ComponentModel.Browsable(true)]
		public string BaseId
		{
			// Writing stores the array produced by CommonUtility.SplitParameterList. Reading
			// rebuilds a comma-separated string from that array.
			get { return StringUtility.FormatCollection(baseIds, ",", true); }
			set { baseIds = CommonUtility.SplitParameterList(value); }
		}

		protected override bool CheckView(SetupContext ctx, SPView view)
		{
			bool retVal = false;
			if (baseIds == null)
			{
				retVal = view.BaseViewID == BaseId;
			}
			else
			{
				// This is an exact, case-sensitive lookup. For example, with IDs "1" and "2"
				// stored, a view whose BaseViewID is "2" passes and one with "3" fails.
				retVal = Array.IndexOf(baseIds, view.BaseViewID) >= 0;
			}
			return retVal;
		}
	}
}
