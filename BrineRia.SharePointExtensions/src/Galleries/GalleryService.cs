/*
 * Static entry point for gallery configuration lookup and manager creation. Most lookups pass
 * straight to GalleryUtility. The context-aware GetConfiguration first looks for XML stored under
 * the section name in the web application's property bag, then in the farm's, and only then falls
 * back. Create picks a concrete manager class from the configuration's GalleryType, and GetItems
 * chains Create with that manager's GetItems.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Web;

using BrineRia.Common.Utils;
using BrineRia.Common.Logging;


using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Galleries
{
    [Serializable]
    public sealed class GalleryService
    {
        public static bool HasConfigurations(string gallerySection)
        {
            return GalleryUtility.HasConfigurations(gallerySection);
        }

        public static GalleryConfiguration[] GetAllConfigurations(string gallerySection)
        {
            return GalleryUtility.GetAllConfigurations(gallerySection);
        }

        public static GalleryConfiguration GetConfiguration(string gallerySection, string name)
        {
            return GalleryUtility.GetConfiguration(gallerySection, name);
        }
        /// <summary>
        /// Priority is the web application property, then the farm property, then GalleryUtility
        /// with the template. The property bags are keyed by gallerySection alone, so template
        /// matters only in the fallback; a null ctx or a null result from Parse also ends in the
        /// fallback.
        /// </summary>
        public static GalleryConfiguration GetConfiguration(GalleryContext ctx, string gallerySection, string template)
        {
            GalleryConfiguration config = null;
            if (ctx != null)
            {
                string propertyname = gallerySection;

                object configurationxml = null;

                if (ctx.Site != null)
                {
                    // A context without a site, such as the empty one GalleryContext.GetContext
                    // returns outside a request, skips the web application and goes to the farm.
                    SPWebApplication webapp = ctx.Site.WebApplication;
                    configurationxml = webapp.Properties[propertyname];
                }
                if (configurationxml == null)
                {
                    configurationxml = SPFarm.Local.Properties[propertyname];
                }

                if (configurationxml != null)
                {
                    config = GalleryConfiguration.Parse(configurationxml.ToString());
                }
            }
            if (config == null)
            {
                config = GalleryUtility.GetConfiguration(gallerySection, template);
            }
            return config;
        }

        public static GalleryConfiguration CreateConfiguration(GalleryType galleryType, string url, string name, string view)
        {
            return GalleryConfiguration.Create(galleryType, url, name, view);
        }

        /// <summary>
        /// Reads only GalleryUtility, not the property bags used by the context-aware
        /// GetConfiguration, and throws GalleryException when nothing matches.
        /// </summary>
        public static IGalleryManager Create(GalleryContext gctx, string gallerySection, string template)
        {
            GalleryConfiguration galleryConf = GalleryUtility.GetConfiguration(gallerySection, template);
            if (galleryConf == null)
            {
                throw new GalleryException(String.Format("No gallery configuration '{0}' and template {1} found.", gallerySection, template));
            }
            return Create(gctx, galleryConf);
        }

        public static IGalleryManager Create(GalleryContext gctx, GalleryConfiguration galleryConf)
        {

            GalleryManager mgr = null;
            // A null configuration raises ArgumentNullException rather than getting a default
            // manager.
            if (galleryConf == null)
            {
                throw new ArgumentNullException("galleryConf", "Please specify a gallery configuration.");
            }

            // Any GalleryType without its own case gets a RemoteGalleryManager.
            switch (galleryConf.GalleryType)
            {
                case GalleryType.File:
                    mgr = new FileGalleryManager(galleryConf);
                    break;
                case GalleryType.Resource:
                    mgr = new ResourceGalleryManager(galleryConf);
                    break;
                case GalleryType.Site:
                    mgr = new SiteInternalGalleryManager(galleryConf);
                    break;
                case GalleryType.Server:
                    mgr = new ServerInternalGalleryManager(galleryConf);
                    break;
                case GalleryType.Download:
                    mgr = new DownloadGalleryManager(galleryConf);
                    break;
                case GalleryType.Directory:
                    mgr = new DirectoryGalleryManager(galleryConf);
                    break;
                case GalleryType.DirectoryList:
                    mgr = new DirectoriesGalleryManager(galleryConf);
                    break;
                default:
                    mgr = new RemoteGalleryManager(galleryConf);
                    break;
            }

            return mgr;
        }

        /// <summary>
        /// Exceptions from Create, such as one for a null configuration, propagate to the caller.
        /// </summary>
        public static IList<GalleryItem> GetItems(GalleryContext gctx, GalleryConfiguration galleryConf)
        {
            IGalleryManager mgr = GalleryService.Create(gctx, galleryConf);
            if (mgr == null)
            {
                return null;
            }

            return mgr.GetItems(gctx);
        }
    }
}
