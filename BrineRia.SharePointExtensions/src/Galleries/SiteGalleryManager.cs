/*
 * Opens the source web of an internal gallery relative to the site and web held in the
 * GalleryContext, using the configured Url, so that BaseInternalGalleryManager can read and copy
 * its list. Access-denied catching is off while the web is opened. Any failure becomes a
 * GalleryException that does not carry the inner exception. Dispose does nothing.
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
	internal sealed class SiteInternalGalleryManager : BaseInternalGalleryManager
	{
		private static ILog s_log = LogFactory.GetLogger(typeof(BaseInternalGalleryManager).FullName);



		internal SiteInternalGalleryManager(GalleryConfiguration galleryConfig)
			: base(galleryConfig)
		{
		}


		protected override SharePointContext GetContext(GalleryContext gctx, GalleryConfiguration galleryConf)	{
			bool oldCAD = SPSecurity.CatchAccessDeniedException;
			SharePointContext ctx = null;

			try	{
				SPSecurity.CatchAccessDeniedException = false;

				// gctx must be present, because its Site and Web anchor the relative Url.
				ctx = SharePointContext.OpenRelative(gctx.Site, gctx.Web, galleryConf.Url);
			}
			catch(Exception)	{
				throw new GalleryException("Could not open site");
			}
			finally	{
				SPSecurity.CatchAccessDeniedException = oldCAD;
			}
			return ctx;
		}


		public override void Dispose()
		{
		}
	}
}
