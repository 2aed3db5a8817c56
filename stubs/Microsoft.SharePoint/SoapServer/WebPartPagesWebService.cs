// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;

namespace Microsoft.SharePoint.SoapServer
{
    /// <summary>
    /// The server side of SharePoint's web part pages web service (/_vti_bin/webpartpages.asmx), called directly.
    /// </summary>
    public partial class WebPartPagesWebService
    {
        private readonly SPWeb m_web;

        public WebPartPagesWebService(SPWeb web)
        {
            if (web == null)
            {
                throw new ArgumentNullException("web");
            }
            m_web = web;
        }

        /// <summary>
        /// Associates the declarative workflow whose configuration file is at configUrl. No workflow engine runs in
        /// the stand-in: the association is noted in the web's property bag under "WorkflowMarkup:&lt;url&gt;"
        /// (value: the configuration version), and the URL is given back.
        /// </summary>
        public string AssociateWorkflowMarkup(string configUrl, string configVersion)
        {
            if (string.IsNullOrEmpty(configUrl))
            {
                throw new ArgumentNullException("configUrl");
            }
            m_web.Properties["WorkflowMarkup:" + configUrl] = configVersion;
            return configUrl;
        }
    }
}
