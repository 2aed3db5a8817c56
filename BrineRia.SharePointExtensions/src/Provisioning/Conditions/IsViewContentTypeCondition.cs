/*
 * Passes when the current view is tied to a content type chosen by the ContentType text. Two
 * reserved words are handled before any lookup.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	/// <summary>
	/// This condition returns 'true' if the view belongs to the specified content type
	/// </summary>
	[SetupCondition("IsViewContentType")]
	public sealed class IsViewContentTypeCondition : ViewCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof(IsViewContentTypeCondition));
		private string contentType;

		public IsViewContentTypeCondition() : base("IsViewContentType") { }

		[ComponentModel.Browsable(true)]
		public string ContentType
		{
			get { return contentType; }
			set { contentType = value; }
		}

		protected override bool CheckView(SetupContext ctx, SPView view)
		{
			bool retVal = false;

			// An empty value or "ALL" means the view carries the System content type ID, and
			// "ROOT" means RootOfList. Both words are compared case-sensitively.
			if (string.IsNullOrEmpty(ContentType) || ContentType.Equals("ALL"))
			{
				retVal = view.ContentTypeId == SPBuiltInContentTypeId.System;
			}
			else if (ContentType.Equals("ROOT"))
				retVal = view.ContentTypeId == SPBuiltInContentTypeId.RootOfList;
			else
			{
				// Any other text is resolved against the context web, and the view passes when its
				// content type ID descends from the result.
				SPContentTypeId ctype = ContentTypeUtility.GetContentTypeId(ctx.Web, ContentType);
				retVal = view.ContentTypeId.IsChildOf(ctype);
			}
			return retVal;
		}
	}
}
