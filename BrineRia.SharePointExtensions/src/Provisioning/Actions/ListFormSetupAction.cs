/*
 * Ensures that one of a list's display, edit or new forms exists, runs nested actions against that
 * form file, and for a custom url makes the file the list's default form of that type. Type is
 * mapped without regard to case to a page type, and an invalid type throws. The url is either the
 * list's current form url or a given url resolved against the form folder or the web. A missing
 * custom form is created by copying the list's current form of the same type. The list is saved,
 * and the result reports a change, only when a default form url was changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("ListForm")]
    public sealed class ListFormSetupAction : CompositeSetupAction
    {
        public ListFormSetupAction()
            : base("ListForm")
        {
        }

        #region Type

        /// <summary>
        /// Type of the form: Display, Edit, or New
        /// </summary>
        [SetupProperty(isRequired: true)]
        public string Type { get; set; }

        #endregion

        #region Url

        /// <summary>
        /// Url of the form file. Defaults to the default display, edit, or new form file. A file name without slashes is placed
        /// in the list's form folder; a relative url is resolved against the web. A custom url becomes the list's default form url.
        /// </summary>
        [SetupProperty(isRequired: false)]
        public SetupProperty Url { get; set; }

        #endregion

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();
            bool updated = false;
            // PAGE_INVALID stays set when Type matches none of the six accepted spellings, which
            // the check below turns into an exception.
            PAGETYPE formPageType = PAGETYPE.PAGE_INVALID;

            // Upper-casing makes "display", "Display" and "DISPLAYFORM" all select the display
            // form.
            switch (Type.ToUpper())
            {
                case "DISPLAY":
                case "DISPLAYFORM":
                    formPageType = PAGETYPE.PAGE_DISPLAYFORM;
                    break;
                case "EDIT":
                case "EDITFORM":
                    formPageType = PAGETYPE.PAGE_EDITFORM;
                    break;
                case "NEW":
                case "NEWFORM":
                    formPageType = PAGETYPE.PAGE_NEWFORM;
                    break;
            }

            if (formPageType == PAGETYPE.PAGE_INVALID)
            {
                throw new SetupException(string.Format("Invalid form type {0}", Type));
            }

            bool customUrl = false;
            string formUrl = null;

            // Resolution examples: "MyDisp.aspx" has no slash and is combined with the folder from
            // GetListFormFolder; "Forms/MyDisp.aspx" has a slash but no leading one, so with a web
            // at "/sites/a" it becomes "/sites/a/Forms/MyDisp.aspx"; "/sites/a/x.aspx" is used
            // unchanged.
            if (Url != null)
            {
                formUrl = SetupProperty.GetValue<string>(Url, ctx);
                if (!formUrl.Contains("/"))
                {
                    formUrl = SPUrlUtility.CombineUrl(list.GetListFormFolder(), formUrl);
                }
                else if (!formUrl.StartsWith("/"))
                {
                    formUrl = SPUrlUtility.CombineUrl(ctx.Web.ServerRelativeUrl, formUrl);
                }
                // A given url allows the form to be created if missing and makes it the list's
                // default form further down.
                customUrl = true;
            }
            else
            {
                // Without a Url the list's current form for the page type is used, which is never
                // created or set as default.
                formUrl = list.GetListFormUrl(formPageType);
            }

            if (formUrl == null)
            {
                return SetupActionResult.Create(SetupResultLevel.Error, "No Form url for {0} found", formPageType);
            }

            ctx.Log.Debug($"Provisioning form of list {list.Title} with url {formUrl}");

            SPFile formFile;
            bool exists;
            // A FileNotFoundException from GetFile is handled like a file whose Exists is false,
            // so both lead to the not-found branch with formFile null.
            try
            {
                formFile = ctx.Web.GetFile(formUrl);
                exists = formFile.Exists;
                if (!exists) formFile = null;
            }
            catch (System.IO.FileNotFoundException)
            {
                formFile = null;
                exists = false;
            }

            // A missing default form only yields a warning, since it is not created; a missing
            // custom form is created from the list's current form of the same type.
            if (!exists)
            {
                if (!customUrl)
                {
                    return SetupActionResult.Create(SetupResultLevel.Warn, "Form file {0} not found", formUrl);
                }
                formFile = CopyFormFile(ctx, list, formPageType, formUrl);
                if (formFile == null)
                {
                    return SetupActionResult.Create(SetupResultLevel.Error, "Base form file for {0} not found, cannot create {1}", formPageType, formUrl);
                }
            }

            if (formFile != null && !IsEmpty)
            {
                // Nested actions receive the form file as their context object.
                ExecuteSubactionsForObject(ctx, formFile);
            }

            // Only a custom url replaces the default form url, and the comparison ignores case, so
            // "/Sites/A/x.aspx" against "/sites/a/x.aspx" counts as no change.
            if (customUrl)
            {
                switch (formPageType)
                {
                    case PAGETYPE.PAGE_DISPLAYFORM:
                        if (!string.Equals(list.DefaultDisplayFormUrl, formUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            list.DefaultDisplayFormUrl = formUrl;
                            ctx.Log.Info($"Changed Display Form Url to {list.DefaultDisplayFormUrl}");
                            updated = true;
                        }
                        break;
                    case PAGETYPE.PAGE_EDITFORM:
                        if (!string.Equals(list.DefaultEditFormUrl, formUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            list.DefaultEditFormUrl = formUrl;
                            ctx.Log.Info($"Changed Edit Form Url to {list.DefaultEditFormUrl}");
                            updated = true;
                        }
                        break;
                    case PAGETYPE.PAGE_NEWFORM:
                        if (!string.Equals(list.DefaultNewFormUrl, formUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            list.DefaultNewFormUrl = formUrl;
                            ctx.Log.Info($"Changed New Form Url to {list.DefaultNewFormUrl}");
                            updated = true;
                        }
                        break;
                }
            }

            if (updated)
            {
                list.Update();
            }

            // The result depends only on whether a default form url changed; creating the file and
            // the results of nested actions do not affect it.
            return SetupActionResult.Create(updated);
        }

        /// <summary>
        /// Copies the list's current form of the given type to newUrl with overwrite off, then
        /// reads the new file back. It returns null when the base form is missing or GetFile throws
        /// FileNotFoundException; other exceptions propagate to the caller.
        /// </summary>
        private SPFile CopyFormFile(SetupContext ctx, SPList list, PAGETYPE formType, string newUrl)
        {
            string baseFormUrl = list.GetListFormUrl(formType);
            SPFile newFormFile = null;
            try
            {
                SPFile baseFormFile = ctx.Web.GetFile(baseFormUrl);
                if (baseFormFile != null && baseFormFile.Exists)
                {
                    baseFormFile.CopyTo(newUrl, false);
                    newFormFile = ctx.Web.GetFile(newUrl);
                }
            }
            catch (System.IO.FileNotFoundException)
            {
            }
            return newFormFile;
        }

    }
}
