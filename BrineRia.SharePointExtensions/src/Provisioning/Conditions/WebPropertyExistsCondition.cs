using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	/// <summary>
	/// This condition returns 'true' if the specified web property exists (not null)
	/// </summary>
	[SetupCondition("WebPropertyExists")]
	public sealed class WebPropertyExistsCondition : BaseCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof (WebPropertyExistsCondition));
		public WebPropertyExistsCondition() : base("WebPropertyExists") { }

		private string property;

		[ComponentModel.Browsable(true)]
		public string Property
		{
			get { return property; }
			set { property = value; }
		}

		/// <summary>
		/// Performs the checking
		/// </summary>
		/// <param name="ctx">Current context</param>
		/// <returns>True if check has passed</returns>
		public override bool Check(SetupContext ctx)
		{
			bool retVal = false;
			// This reads AllProperties, not the Properties bag used by WebPropertyCondition.
			// Property is a plain name that is not evaluated, and it must be set, since a null key
			// throws.
			retVal = ctx.Web.AllProperties.ContainsKey(Property);
			return retVal;
		}
	}
}
