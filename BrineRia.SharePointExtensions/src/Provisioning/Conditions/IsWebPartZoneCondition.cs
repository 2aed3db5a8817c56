/*
 * Passes when the web part in the context sits in the zone named by Zone, compared ignoring case.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;
using System;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	[SetupCondition("IsWebPartZone")]
	public sealed class IsWebPartZoneCondition : WebPartCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof(IsWebPartZoneCondition));
		public IsWebPartZoneCondition() : base("IsWebPartZone") { }

		private string zone;

		[ComponentModel.Browsable(true)]
		public string Zone
		{
			get { return zone; }
			set { zone = value; }
		}

		protected override bool CheckWebPart(SetupContext ctx, System.Web.UI.WebControls.WebParts.WebPart webpart)
		{
			bool retVal = false;
			// Only a Microsoft.SharePoint.WebPartPages.WebPart yields a ZoneID here. Any other web
			// part gets null and fails, as does one whose ZoneID is null.
			string webpartZone = webpart is Microsoft.SharePoint.WebPartPages.WebPart ? ((Microsoft.SharePoint.WebPartPages.WebPart) webpart).ZoneID : null;

			if (webpartZone != null)
			{
				// The comparison ignores case, so Zone "left" matches ZoneID "Left".
				retVal = webpartZone.Equals(Zone, StringComparison.OrdinalIgnoreCase);
			}
			return retVal;
		}
	}
}
