// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// The Central Administration web application. The farm of this stand-in has none: Local is null, and callers
    /// fall back to a content web application.
    /// </summary>
    public sealed partial class SPAdministrationWebApplication : SPWebApplication
    {
        private SPAdministrationWebApplication(SPWebService webService, string name, Uri url) : base(webService, name, url)
        {
        }

        public static SPAdministrationWebApplication Local
        {
            get { return null; }
        }
    }
}
