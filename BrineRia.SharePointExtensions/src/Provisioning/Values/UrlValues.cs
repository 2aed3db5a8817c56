/*
 * Turns an optional incoming value into a URL based on the current site, web, list, host or web
 * application, and joins URL pieces. With a null value most classes return the context object's
 * own URL. Otherwise they cut an absolute URL down to its path and query and, when the result is
 * relative, join it onto the base with SPUrlUtility.CombineUrl. ServerRelative switches the base
 * between its absolute and its server-relative form.
 */
using System;

using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Values
{
    [SetupValue("SiteUrl")]
    public sealed class SiteUrlValue : SingleValueSequence
    {
        public SiteUrlValue()
            : base("SiteUrl")
        {
        }

        [Browsable(true)]
        public bool ServerRelative { get; set; }

        protected override object ProcessValue(SetupContext context, object value)
        {
            if (value == null)
            {
                if (!this.ServerRelative)
                    return context.Site.Url;
                else
                    return context.Site.ServerRelativeUrl;
            }

            string url = value.ToString();
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri))
                url = uri.PathAndQuery;

            // If UrlUtility.IsUrlRelative accepts the path, it is joined onto the site URL. For
            // example, "Pages/a.aspx" with ServerRelative and site "/sites/team" gives
            // "/sites/team/Pages/a.aspx".
            if (BrineRia.Common.Utils.UrlUtility.IsUrlRelative(url))
            {
                url = SPUrlUtility.CombineUrl(this.ServerRelative ? context.Site.ServerRelativeUrl : context.Site.Url, url);
            }

            return url;
        }
    }

    [SetupValue("WebUrl")]
    public sealed class WebUrlValue : SingleValueSequence
    {
        public WebUrlValue()
            : base("WebUrl")
        {
        }

        [Browsable(true)]
        public bool ServerRelative { get; set; }

        protected override object ProcessValue(SetupContext context, object value)
        {
            if (value == null)
            {
                if (!this.ServerRelative)
                   return context.Web.Url;
                else
                    return context.Web.ServerRelativeUrl;
            }

            // Same steps as SiteUrlValue, with the context web's URL as the base instead of the
            // site's.
            string url = value.ToString();
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri))
                url = uri.PathAndQuery;

            if (BrineRia.Common.Utils.UrlUtility.IsUrlRelative(url))
            {
                url = SPUrlUtility.CombineUrl(this.ServerRelative ? context.Web.ServerRelativeUrl : context.Web.Url, url);
            }

            return url;
        }
    }

    [SetupValue("ListUrl")]
    public sealed class ListUrlValue : SingleValueSequence
    {
        private string url;

        public ListUrlValue()
            : base("ListUrl")
        {
        }

        [Browsable(true)]
        public string Url
        {
            get { return url; }
            set { url = value; }
        }

        [Browsable(true)]
        public bool ServerRelative { get; set; }

        protected override object ProcessValue(SetupContext context, object value)
        {
            SPList list;

            // Without Url the list is the context's current SPList; with Url it is looked up on
            // the context web by that URL.
            if (this.Url == null)
                list = context.GetSubobject<SPList>();
            else
                list = SharePointUtility.TryGetListByUrl(context.Web, this.Url, true);

            // When no list is found the result is null, whatever value came in.
            if (list == null)
                return null;

            // With no incoming value the result is the list's root folder URL. It is made absolute
            // through SharePointUtility.GetFullUrl on the parent web unless ServerRelative is set.
            if (value == null)
            {
                if (!this.ServerRelative)
                    return SharePointUtility.GetFullUrl(list.ParentWeb, list.RootFolder.Url);
                else
                    return list.RootFolder.ServerRelativeUrl;
            }

            string url = value.ToString();
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri))
                url = uri.PathAndQuery;

            if (BrineRia.Common.Utils.UrlUtility.IsUrlRelative(url))
            {
                // A relative input is joined to the root folder URL, so "Forms/Custom.aspx" under
                // "/sites/team/Lists/Tasks" gives "/sites/team/Lists/Tasks/Forms/Custom.aspx".
                string listUrl = this.ServerRelative ? list.RootFolder.ServerRelativeUrl : SharePointUtility.GetFullUrl(list.ParentWeb, list.RootFolder.Url);
                url = SPUrlUtility.CombineUrl(listUrl, url);
            }

            return url;
        }
    }

    [SetupValue("AuthorityUrl")]
    public sealed class AuthorityUrlValue : SingleValueSequence
    {

        public AuthorityUrlValue()
            : base("AuthorityUrl")
        {
        }

        protected override object ProcessValue(SetupContext context, object value)
        {
            string url;
            // With no value the result is the authority of the site URL, as
            // UrlUtility.GetAuthority returns it.
            if (value == null)
            {
                url = BrineRia.Common.Utils.UrlUtility.GetAuthority(context.Site.Url);
            }
            else
            {
                url = value.ToString();
                Uri uri;
                // An absolute input again loses its own host. The rest is passed with the site's
                // authority to UrlUtility.MakeFullUrl, with no relative check first.
                if (Uri.TryCreate(url, UriKind.Absolute, out uri))
                    url = uri.PathAndQuery;
                url = BrineRia.Common.Utils.UrlUtility.MakeFullUrl(BrineRia.Common.Utils.UrlUtility.GetAuthority(context.Site.Url), url);

            }

            return url;
        }
    }

    [SetupValue("WebApplicationUrl")]
    public sealed class WebApplicationUrlValue : SingleValueSequence
    {
        /// <summary>
        /// Set once FindWebApplicationUrl has run. Together with webapplicationUrl it caches the
        /// lookup for the life of this instance, a null result included.
        /// </summary>
        private bool webapplicationEvaluated;
        private string webapplicationUrl;

        public WebApplicationUrlValue()
            : base("WebApplicationUrl")
        {
        }

        [Browsable(true)]
        public string ApplicationName { get; set; }

        [Browsable(true)]
        public string ApplicationUrl { get; set; }

        [Browsable(true)]
        public bool IgnoreCase { get; set; }

        [Browsable(true)]
        public bool UseRegex { get; set; }

        [Browsable(true)]
        public string Zone { get; set; }

        protected override object ProcessValue(SetupContext context, object value)
        {
            if (this.ApplicationName != null || this.ApplicationUrl != null)
            {
                // Only the name or URL search is cached; the other branch reads
                // context.Site.WebApplication on every call.
                if (!this.webapplicationEvaluated)
                {
                    this.webapplicationEvaluated = true;

                    this.webapplicationUrl = FindWebApplicationUrl(context);
                }

                return this.webapplicationUrl;
            }
            else
            {
                return GetWebApplicationUrl(context.Site.WebApplication);
            }
        }

        private string FindWebApplicationUrl(SetupContext ctx)
        {
            SPWebApplication webapp = null;
            foreach (SPWebApplication wa in SPWebService.ContentService.WebApplications)
            {
                // An application matches if its name fits ApplicationName or else if its Default
                // zone response URL fits ApplicationUrl. Both checks use
                // CommonUtility.StringMatches with UseRegex and IgnoreCase, and the first match in
                // the collection wins. Zone plays no part in the search.
                if (this.ApplicationName != null && CommonUtility.StringMatches(wa.Name, ApplicationName, this.UseRegex, this.IgnoreCase))
                {
                    webapp = wa;
                    break;
                }
                else if (this.ApplicationUrl != null)
                {
                    string url = wa.AlternateUrls.GetResponseUrl(SPUrlZone.Default).Uri.AbsoluteUri;
                    if (CommonUtility.StringMatches(url, this.ApplicationUrl, this.UseRegex, this.IgnoreCase))
                    {
                        webapp = wa;
                        break;
                    }
                }
            }

            // When nothing matches the result is null, which GetWebApplicationUrl passes through.
            return GetWebApplicationUrl(webapp);
        }

        private string GetWebApplicationUrl(SPWebApplication webapp)
        {
            if (webapp == null)
                return null;

            SPUrlZone zone = SPUrlZone.Default;
            // Zone is parsed by enum name ignoring case, so "intranet" gives SPUrlZone.Intranet;
            // an unknown name makes Enum.Parse throw ArgumentException.
            if (!string.IsNullOrEmpty(this.Zone))
                zone = (SPUrlZone)Enum.Parse(typeof(SPUrlZone), this.Zone, true);

            SPAlternateUrl url = webapp.AlternateUrls.GetResponseUrl(zone, true);

            return url.Uri.AbsoluteUri;
        }
    }

    [SetupValue("ServerRelativeUrl")]
    public sealed class ServerRelativeUrlValue : SingleValueSequence
    {
        public ServerRelativeUrlValue()
            : base("ServerRelativeUrl")
        {
        }

        protected override object ProcessValue(SetupContext context, object value)
        {
            if (value == null)
                return null;

            string url = value.ToString();
            // Values starting with "/" stay as they are, and full URLs go through
            // UrlUtility.MakeServerRelativeUrl. Anything else is returned unchanged.
            if (!url.StartsWith("/") && BrineRia.Common.Utils.UrlUtility.IsUrlFull(url))
                url = BrineRia.Common.Utils.UrlUtility.MakeServerRelativeUrl(url);

            return url;
        }
    }

    [SetupValue("ReplaceUrl")]
    public sealed class ReplaceUrlValue : SingleValueSequence
    {
        private string value;

        public ReplaceUrlValue()
            : base("ReplaceUrl")
        {
        }

        [Browsable(true)]
        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }

        /// <summary>
        /// Hands the incoming value back unchanged, so null stays null.
        /// </summary>
        protected override object ProcessValue(SetupContext context, object value)
        {
            return value;
        }
    }

    [SetupValue("CombineUrl")]
    public sealed class CombineUrlValue : NestableValue, IValue
    {
        private SetupProperty description;

        public CombineUrlValue()
            : base("CombineUrl")
        {
        }

        [Browsable(true)]
        public SetupProperty Description
        {
            get { return description; }
            set { description = value; }
        }

        protected override object GetValue(SetupContext context, object oldValue)
        {
            string result = null;
            // The first non-null item is taken as is, and each later one is joined to the running
            // result with SPUrlUtility.CombineUrl. Null items are skipped, so "/sites/a", null,
            // "Lists/Tasks" gives "/sites/a/Lists/Tasks", and with no non-null item the result is
            // null.
            foreach (IValue v in this.Values)
            {
                object item = v.GetValue(context, oldValue);
                if (item != null)
                {
                    if (result == null)
                    {
                        result = item.ToString();
                        continue;
                    }
                    else
                    {
                        result = SPUrlUtility.CombineUrl(result, item.ToString());
                        continue;
                    }
                }
            }
            // The description is added only to a non-empty URL and only when it evaluates to
            // non-null, giving text like "/sites/a/Lists/Tasks, Task list".
            if (this.Description != null && !string.IsNullOrEmpty(result))
            {
              string description = context.Eval(this.Description);
              if (description != null)
                result = result + ", " + description;
            }
            return result;
        }

        public override string ToString()
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder("{");
            foreach (IValue v in this.Values)
            {
                result.Append(v.ToString());
                result.Append(" + ");
            }
            result.Append("}");
            return result.ToString();
        }
    }
}
