/*
 * Passes when the current view matches the Scope text, which is either the special word TOPLEVEL
 * or the name of an SPViewScope member.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	/// <summary>
	/// This condition returns 'true' if the view has the specified scope
	/// </summary>
	[SetupCondition("IsViewScope")]
	public sealed class IsViewScopeCondition : ViewCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof (IsViewScopeCondition));
		private string scope;

		public IsViewScopeCondition() : base("IsViewScope") { }

		[ComponentModel.Browsable(true)]
		public string Scope
		{
			get { return scope; }
			set { scope = value; }
		}

		protected override bool CheckView(SetupContext ctx, SPView view)
		{
			bool retVal = false;

			// Upper-casing makes TOPLEVEL case-insensitive. TOPLEVEL passes only for views that do
			// not include the root folder.
			switch (Scope.ToUpper())
			{
				case "TOPLEVEL":
					retVal = !view.IncludeRootFolder;
					break;
				default:
					// The name is parsed ignoring case, so "recursive" selects
					// SPViewScope.Recursive. A name that is not a member makes Enum.Parse throw.
					SPViewScope vscope = (SPViewScope)System.Enum.Parse(typeof(SPViewScope), Scope, true);
					retVal = view.Scope == vscope;
					break;
			}
			return retVal;
		}
	}
}
