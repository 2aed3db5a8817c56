/*
 * Sets a folder's welcome page, or the web's home page. WelcomePage takes the folder from the
 * context, normalises the configured Url, and writes it only when it differs, ignoring case. An
 * empty result resets the welcome page to the default. HomePage points the web root folder's
 * welcome page at the file or list item in the context.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("WelcomePage")]
    public sealed class WelcomePageSetupAction : SetupAction
    {
        public WelcomePageSetupAction()
        { }

        public SetupProperty Url { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            // Folder precedence: a folder in the context first, else the list's root folder, else
            // the web's root folder.
            SPFolder folder = ctx.GetSubobject<SPFolder>();
            if (folder == null)
            {
                SPList list = ctx.GetSubobject<SPList>();
                if (list != null)
                {
                    folder = list.RootFolder;
                }
                else
                {
                    folder = ctx.Web.RootFolder;
                }
            }

            string url = String.Empty;
            
            if (Url != null)
            {
                url = ctx.Eval(Url);

                if (!String.IsNullOrEmpty(url))
                {
                    // "~"-prefixed URLs are resolved through SharePointUtility.ResolvePrefixedUrl,
                    // and URLs starting with "/" are used as given. Example: a relative
                    // "Pages/home.aspx" in folder "/sites/a" becomes "/sites/a/Pages/home.aspx".
                    if (url.StartsWith("~"))
                    {
                        url = SharePointUtility.ResolvePrefixedUrl(ctx.Web, url);
                    }
                    else if (!url.StartsWith("/"))
                    {
                        url = SPUrlUtility.CombineUrl(folder.ServerRelativeUrl, url);
                    }
                }
            }
            bool changed = false;
            // A null Url, or one that evaluates to empty, clears an existing welcome page. Nothing
            // is written if the welcome page is already empty.
            if (String.IsNullOrEmpty(url))
            {
                if (!String.IsNullOrEmpty(folder.WelcomePage))
                {
                    //sets the welcome page to default
                    folder.WelcomePage = null;
                    folder.Update();
                    changed = true;
                }
            }
            else if (!String.Equals(folder.WelcomePage, url, StringComparison.OrdinalIgnoreCase))
            {
                folder.WelcomePage = url;
                folder.Update();
                changed = true;
            }

            return SetupActionResult.Create(changed ? SetupResultLevel.Updated : SetupResultLevel.Ignored);
        }

    }

    [SetupAction("HomePage")]
    public sealed class WelcomeHomePageSetupAction : SetupAction
    {
        public WelcomeHomePageSetupAction()
            : base("HomePage")
        { }

        /// <summary>
        /// The file's Url is preferred over the list item's Url. With neither in the context, the
        /// action returns Ignored.
        /// </summary>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            string url = null;

            SPFile file = ctx.GetSubobject<SPFile>();
            if (file == null)
            {
                SPListItem item = ctx.GetSubobject<SPListItem>();
                if (item != null)
                {
                    url = item.Url;
                }
            }
            else
            {
                url = file.Url;
            }

            if (url == null)
            {
                return SetupActionResult.Create(SetupResultLevel.Ignored);
            }

            SPFolder webfolder = ctx.Web.RootFolder;

            bool changed = false;
            // Only an empty-string url reaches this branch, because a null url has already
            // returned Ignored.
            if (String.IsNullOrEmpty(url))
            {
                if (!String.IsNullOrEmpty(webfolder.WelcomePage))
                {
                    //sets the welcome page to default
                    webfolder.WelcomePage = null;
                    webfolder.Update();
                    changed = true;
                }
            }
            else if (!String.Equals(webfolder.WelcomePage, url, StringComparison.OrdinalIgnoreCase))
            {
                webfolder.WelcomePage = url;
                webfolder.Update();
                changed = true;
            }

            return SetupActionResult.Create(changed ? SetupResultLevel.Updated : SetupResultLevel.Ignored);
        }


    }

}
