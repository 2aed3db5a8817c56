/*
 * Base for visitors that run the processor over the site collections of one web application,
 * optionally narrowed by a regular expression on each site's server-relative URL. Subclasses
 * provide only GetWebApplication and Name. DoSync reads the Sites collection, records its count as
 * the estimate and hands each matching SPSite to BaseSiteVisitor.ProcessSite. Every non-null site
 * the enumeration yields is disposed here, whether it matched or not.
 */
using System;
using System.Text.RegularExpressions;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Visitors
{
    internal abstract class BaseAllSiteVisitor : BaseSiteVisitor
    {
        private static ILog s_log = LogFactory.GetLogger(typeof(BaseAllSiteVisitor));

        protected abstract SPWebApplication GetWebApplication();

        protected BaseAllSiteVisitor()
        {
        }

        protected BaseAllSiteVisitor(AllSiteVisitorOptions options )
            : base(options)
        {
            if (options != null)
            {
                m_pattern = options.UrlPattern;
            }
        }

        public string UrlPattern
        {
            get { return m_pattern; }
            set { m_pattern = value; }
        }

        protected override void DoSync(VisitorStatus status)
        {
            SPWebApplication webApplication = GetWebApplication();
            SPSiteCollection siteCollection = webApplication.Sites;

            // The estimate is the full count, taken before filtering. With a UrlPattern, the
            // processed count can be lower than this estimate.
            status.EstimatedObjects = siteCollection.Count;
            status.Started(string.Format("Start processing {1} sites in web application {0}", webApplication.Name, status.EstimatedObjects));

            Regex regex = null;
            if(!string.IsNullOrEmpty(UrlPattern))
            {
               // IsMatch is unanchored, so "/sites/hr" also matches "/sites/hr-archive". An
               // invalid pattern throws here, before any site is visited.
               regex = new Regex(UrlPattern);
               if(status.Log.IsDebugEnabled)
                  status.Log.Debug(string.Format("Only site collections matching {0} .", UrlPattern));
            }

            foreach (SPSite site in siteCollection)
            {
                if (site == null)
                {
                    if (status.Log.IsErrorEnabled)
                        status.Log.Error(string.Format("Null site in site collection list {0}", webApplication.Name));
                    continue;
                }

                // AbortVisitorException ends the whole walk. A VisitorException, which ProcessSite
                // raises after logging its own failure, only skips to the next site. Any other
                // exception is logged here before the walk continues.
                try
                {
                   if (regex == null || regex.IsMatch(site.ServerRelativeUrl))
                   {
               
                      ProcessSite(site, status);
                   }
                }
                catch (AbortVisitorException)
                {
                    break;
                }
                catch (VisitorException)
                {
                    // continue processing for now
                    continue;
                }
               catch (UnauthorizedAccessException)
               {
                  if(status.Log.IsWarnEnabled)
                     status.Log.Warn(string.Format("No access to site {0}", site.Url));
               }
                catch (Exception ex)
                {
                    if (status.Log.IsErrorEnabled)
                        status.Log.Error(string.Format("Failed processing site {0}" , site.Url), ex);
                    continue;
                }
                finally
                {
                    // The SPSite objects returned by the collection's enumeration are owned by
                    // this loop. They are released here, including when the walk stops through
                    // break.
                    if (site != null) site.Dispose();
                }
            }
            status.Finished();
        }

        protected override void DoEstimate(VisitorStatus status)
        {
            SPWebApplication webApplication = GetWebApplication();
            SPSiteCollection siteCollection = webApplication.Sites;

            // Estimating reads only the count. It does not open any site and ignores UrlPattern.
            status.EstimatedObjects = siteCollection.Count;
        }


        private string m_pattern;
    }
}
