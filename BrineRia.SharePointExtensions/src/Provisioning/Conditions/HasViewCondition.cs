using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	/// <summary>
	/// This condition returns 'true' if the view with the specified title exists within the list
	/// </summary>
	[SetupCondition("HasView")]
	public sealed class HasViewCondition : BaseCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof (HasViewCondition));
		private string title;

		public HasViewCondition() : base("HasView")
		{
		}

		/// <summary>
		/// The title of the view that must exist
		/// </summary>
		[ComponentModel.Browsable(true)]
		public string Title
		{
			get { return title; }
			set { title = value; }
		}

		/// <summary>
		/// Performs the checking
		/// </summary>
		/// <param name="ctx">Current context</param>
		/// <returns>True if check has passed</returns>
		public override bool Check(SetupContext ctx)
		{
			bool retVal = false;
			SPList list = ctx.GetSubobject<SPList>();

			// With no list in the context the condition fails.
			if (list == null)
				return false;

			SPView view = null;

			try
			{
				// Indexing views by a title that does not exist throws. The exception is caught
				// and treated as "not found", since view stays null.
				view = list.Views[Title];
			}
			catch (System.Exception)
			{
			}
			retVal = view != null;

			return retVal;
		}
	}
}
