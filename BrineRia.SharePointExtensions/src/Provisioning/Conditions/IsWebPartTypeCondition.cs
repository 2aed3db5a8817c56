/*
 * Passes when the runtime type name of the web part in the context equals Type.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;
using System.Web.UI.WebControls.WebParts;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	[SetupCondition("IsWebPartType")]
	public sealed class IsWebPartTypeCondition : WebPartCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof(IsWebPartTypeCondition));
		public IsWebPartTypeCondition() : base("IsWebPartType") { }

		private string type;

		[ComponentModel.Browsable(true)]
		public string Type
		{
			get { return type; }
			set { type = value; }
		}

		protected override bool CheckWebPart(SetupContext ctx, WebPart webpart)
		{
			bool retVal = false;
			string webpartType = GetWebPartTypeName(webpart);
			// The name is the full namespace-qualified type name, compared ordinally and
			// case-sensitively. Type must therefore be written out in full, and a short class name
			// never matches.
			retVal = webpartType == Type;
			return retVal;
		}
	}
}
