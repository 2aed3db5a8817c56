/*
 * Carries the SharePoint site collection, site and list that gallery managers work against, plus a
 * feature ID, assembly and item reader that callers may set. Instances come from the static
 * GetContext overloads, which copy the three objects from the current SPContext or a
 * SharePointContext, or from a parent context. With no current SPContext an empty context is
 * returned. GetCacheKey turns the held objects into a string key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security.Principal;
using System.Text;

using BrineRia.Common.Utils;

using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Galleries
{
    /// <summary>
    /// Indicates a GalleryContext that used to gather site logic
    /// </summary>
    [Serializable()]
    public sealed class GalleryContext
    {
        SPSite m_site;
        SPWeb m_web;
        SPList m_list;

        Guid m_featureId;
        Assembly m_assembly;

        IGalleryItemReader m_itemReader;


        /// <summary>
        /// Leaves every field unset; used when no SPContext is available.
        /// </summary>
        internal GalleryContext()
        {
        }
        /// <summary>
        /// Child context contructor
        /// </summary>
        internal GalleryContext(GalleryContext parent)
        {
            // Copies only site, web and list; FeatureId, Assembly and ItemReader start unset in
            // the child.
            Assert.NotNull(parent, "Missing parent context");


            m_web = parent.Web;
            m_site = parent.Site;
            m_list = parent.List;
        }

        internal GalleryContext(SPSite site, SPWeb web, SPList list)
        {
            m_web = web;
            m_list = list;
            m_site = site;
        }

        /// <summary>
        /// Outside a SharePoint request SPContext.Current is null, and callers get a context whose
        /// Site, Web and List are all null.
        /// </summary>
        public static GalleryContext GetContext()
        {
            if (SPContext.Current != null)
            {
                return GetContext(SPContext.Current);

            }
            return new GalleryContext();
        }

        /// <summary>
        /// ctx must not be null, since its properties are read directly.
        /// </summary>
        public static GalleryContext GetContext(SPContext ctx)
        {
            return new GalleryContext(ctx.Site, ctx.Web, ctx.List);
        }

        public static GalleryContext GetContext(SharePointContext ctx)
        {
            return new GalleryContext(ctx.Site, ctx.Web, ctx.List);
        }


        /// <summary>
        /// Provide the Site Collection for CodeGallery Logic
        /// </summary>
        public SPSite Site
        {
            get { return m_site; }
        }

        /// <summary>
        /// Provide the Site for CodeGallery Logic
        /// </summary>
        public SPWeb Web
        {
            get { return m_web; }
        }

        /// <summary>
        /// Provide the List Instance for CodeGallery Logic
        /// </summary>
        public SPList List
        {
            get { return m_list; }
        }

        /// <summary>
        /// Uses the web URL when forweb is true and a web is held, otherwise the site URL if a site
        /// is held, then appends an underscore and the list ID when a list is held. A site URL S
        /// with list ID L gives S_L; a context with nothing set gives an empty string, so all such
        /// contexts share one key.
        /// </summary>
        internal string GetCacheKey(bool forweb)
        {
            StringBuilder sb = new StringBuilder();
            if (forweb && m_web != null)
            {
                sb.Append(m_web.Url);
            }
            else
                if (m_site != null)
                {
                    sb.Append(m_site.Url);
                }

            if (m_list != null)
            {
                sb.Append("_");
                sb.Append(m_list.ID);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Feature Id if known
        /// </summary>
        public Guid FeatureId
        {
            get { return m_featureId; }
            set { m_featureId = value; }
        }

        /// <summary>
        /// Feature containing code
        /// </summary>
        public Assembly Assembly
        {
            get { return m_assembly; }
            set { m_assembly = value; }
        }

        /// <summary>
        /// Gets or sets the IGalleryItemReader.
        /// </summary>
        /// <value>The IGalleryItemReader.</value>
        public IGalleryItemReader ItemReader
        {
            get { return m_itemReader; }
            set { m_itemReader = value; }
        }
    }
}
