/*
 * Site visitor over the site collections of an SPWebApplication passed in directly, with
 * BaseAllSiteVisitor doing the iteration. It is built without options, so there is no UrlPattern
 * filter unless the property is set, and WhatIf and Incremental start out false.
 */
using System;
using BrineRia.Common.Logging;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Visitors
{
    internal sealed class WebApplicationSitesWalker : BaseAllSiteVisitor
    {
        private static ILog s_log = LogFactory.GetLogger(typeof(WebApplicationSitesWalker));
        private SPWebApplication m_webApp;

        public WebApplicationSitesWalker(SPWebApplication webapp)
        {
            m_webApp = webapp;
        }

        protected override SPWebApplication GetWebApplication()
        {
            return m_webApp;
        }

        protected override string Name
        {
            get
            {
                try
                {
                    // A null web application makes this line throw, and the name is then null.
                    return string.Format("web_{0}", Common.Utils.IOUtility.ConvertToSafeName(m_webApp.Name));
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
    }
}
