/*
 * Passes when a page holds at least one web part whose type name, as returned by
 * WebPartUtility.GetWebPartTypeName, equals Type. The base class supplies the web part manager,
 * and this class only walks its WebParts collection.
 */
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using System;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	/// <summary>
	/// Performs checking whether the html or aspx page contains any webpart of the specified type.
	/// </summary>
	[SetupCondition("HasWebPartsOfType")]
	public sealed class HasWebpartsOfTypeCondition : BaseHasWebpartsCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof (HasWebpartsOfTypeCondition));
		public HasWebpartsOfTypeCondition() : base("HasWebPartsOfType") { }

		private string type;

		/// <summary>
		/// Specifies the type name of WebPart to check for
		/// </summary>
		[ComponentModel.Browsable(true)]
		public string Type
		{
			get { return this.type; }
			set { this.type = value; }
		}

		protected override bool CheckWebParts(SetupContext ctx, SPLimitedWebPartManager wpm)
		{
			if (wpm.WebParts == null && wpm.WebParts.Count == 0)
				return false;

			string webpartType = this.Type;
			int count = 0;

			// Every web part is visited, closed and hidden ones included. Only a non-zero count
			// matters, so one match is enough.
			foreach (WebPart webpart in wpm.WebParts)
			{
				string typeName = WebPartUtility.GetWebPartTypeName(webpart);

				// This is an ordinal, case-sensitive match. A null type name from the utility is
				// skipped, and a null Type never matches.
				if (typeName != null && typeName.Equals(webpartType))
					count++;
			}

			return count > 0;
		}
	}
}
