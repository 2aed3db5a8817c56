/*
 * Registers a view condition named HasViewField, with a settable Type that defaults to "HTML". Its
 * CheckView returns false for every view, and the base class returns false when there is no view,
 * so the condition does not pass.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	[SetupCondition("HasViewField")]
	public sealed class HasViewFieldCondition : ViewCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof (HasViewFieldCondition));
		private string type = "HTML";

		public HasViewFieldCondition() : base("HasViewField") { }

		[ComponentModel.Browsable(true)]
		public string Type
		{
			get { return type; }
			set { type = value; }
		}

		protected override bool CheckView(SetupContext ctx, SPView view)
		{
			bool retVal = false;
			return retVal;
		}
	}
}
