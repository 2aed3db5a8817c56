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
	/// This condition returns 'true' if the view is not a plain HTML view
	/// </summary>
	[SetupCondition("IsSpecialView")]
	public sealed class IsViewSpecialCondition : ViewCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof(IsViewSpecialCondition));
		public IsViewSpecialCondition() : base("IsSpecialView") { }

		/// <summary>
		/// A non-HTML view is always special. An HTML view counts as special only when it is both
		/// read-only and requires client integration.
		/// </summary>
		protected override bool CheckView(SetupContext ctx, SPView view)
		{
			bool retVal = true;
			retVal = view.Type != "HTML";

			if (!retVal)
			{
				if (view.ReadOnlyView)
				{
					// Explorer has ReadOnly = true, RequiresClientIntegration = true, Type HTML
					if (view.RequiresClientIntegration)
					{
						retVal = true;
					}
				}
			}
			

			return retVal;
		}
	}
}
