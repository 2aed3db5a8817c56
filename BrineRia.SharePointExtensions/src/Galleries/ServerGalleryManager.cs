/*
 * Opens the source web of an internal gallery from the URL in its configuration, so that
 * BaseInternalGalleryManager can read and copy its list. GetContext accepts an absolute URL, or a
 * server-relative one starting with "/" that is made absolute against the web application of
 * gctx.Site. The web is opened with CatchAccessDeniedException off, and a failure is wrapped in a
 * GalleryException that names the URL.
 */
using System;
using BrineRia.Common.Security;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions;


namespace BrineRia.SharePointExtensions.Galleries
{
	[Serializable()]
	internal sealed class ServerInternalGalleryManager : BaseInternalGalleryManager
	{
		private static ILog s_log = LogFactory.GetLogger(typeof(ServerInternalGalleryManager).FullName);



		internal ServerInternalGalleryManager(GalleryConfiguration galleryConfig)
			: base(galleryConfig)
		{
		}


		protected override SharePointContext GetContext(GalleryContext gctx, GalleryConfiguration galleryConf)	{
			SharePointContext ctx = null;

			string webUrl = galleryConf.GetBaseUrl();

			// A null base URL is rejected before any SharePoint call is made.
			if(webUrl == null)
				throw new GalleryException("Missing URL of gallery");

			if(webUrl.StartsWith("/"))	{
				if(gctx == null)
					throw new GalleryException("Server Relative URL of gallery without context");

				// A server-relative value such as "/sites/team" needs gctx, because the host comes
				// from the context site's web application.
				webUrl = SharePointUtility.GetUrl(gctx.Site.WebApplication, webUrl).AbsoluteUri;
			}

			bool oldCAD = SPSecurity.CatchAccessDeniedException;

			try	{
				SPSecurity.CatchAccessDeniedException = false;

				ctx = SharePointContext.Open(webUrl);
			}
			catch(Exception ex)	{
				throw new GalleryException(string.Format("Could not open web {0}", webUrl), ex);
			}
			finally	{
				SPSecurity.CatchAccessDeniedException = oldCAD;
			}
			// The base class disposes this context after each fetch or copy.
			return ctx;
		}


		/// <summary>
		/// Nothing to release here, because every opened context is disposed by the base class
		/// after each call.
		/// </summary>
		public override void Dispose()
		{
		}
	}
}
