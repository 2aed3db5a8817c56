/*
 * Static helpers that find lists and facts about them for provisioning. They turn a template name
 * or number into a list template type and find a list from a context by '.', GUID, URL or title.
 * They also test whether a list is an InfoPath form library or holds a given content type. The
 * list, form and content-type lookups catch exceptions and return null or false, so callers check
 * the result instead of catching.
 */
using System;
using System.Web;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
    internal static class ListUtilityEx
    {
        internal static int GetListType(string template)
        {
            return GetListType(0, template);
        }

        /// <summary>
        /// A non-zero listType is returned unchanged. Otherwise a null or empty template gives
        /// GenericList. Any other template is parsed as an SPListTemplateType, ignoring case, e.g.
        /// "documentlibrary" gives 101. If that fails, int.Parse is tried on the trimmed text, and
        /// its exception is not caught here.
        /// </summary>
        internal static int GetListType(int listType, string template)
        {
            int ltype = listType;
            if (ltype == 0)
            {
                if (!String.IsNullOrEmpty(template))
                {
                    SPListTemplateType templateType;

                    if (Enum.TryParse<SPListTemplateType>(template, true, out templateType))
                    {
                        ltype = (int)templateType;
                    }
                    else
                    {
                        ltype = int.Parse(template.Trim());
                    }
                }
                else
                {
                    ltype = (int)SPListTemplateType.GenericList;
                }
            }
            return ltype;
        }

        /// <summary>
        /// Null, empty or "." means the list already set on the context. A GUID string is looked up
        /// by ID. Any other string is first taken as a URL relative to the web, e.g. "Lists/Tasks"
        /// under "/sites/a" gives "/sites/a/Lists/Tasks", then as a list title. A lookup that fails
        /// leaves null.
        /// </summary>
        internal static SPList GetList(SetupContext ctx, string listName)
        {
            SPList list = null;
            if (String.IsNullOrEmpty(listName) || listName == ".")
            {
                list = ctx.GetSubobject<SPList>();
            }
            else if (StringUtility.IsGuid(listName, true))
            {
                try
                {
                    list = ctx.Web.Lists[new Guid(listName)];
                }
                catch (Exception)
                {
                }
            }
            else
            {
                string listUrl = SPUrlUtility.CombineUrl(ctx.Web.ServerRelativeUrl, listName);
                try
                {
                    list = ctx.Web.GetList(listUrl);
                }
                catch (Exception)
                {
                    ctx.Log.Debug(String.Format("List with Url {0} not found, try by name ..", listUrl));
                    try
                    {
                        list = ctx.Web.Lists[listName];
                    }
                    catch (Exception)
                    {
                        ctx.Log.Debug(String.Format("List with Title {0} not found", listName));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Document libraries keep their forms in the Forms subfolder of the root folder; other
        /// lists use the root folder itself.
        /// </summary>
        internal static string GetListFormFolder(this SPList list)
        {
            return list.BaseType == SPBaseType.DocumentLibrary ?
              SPUrlUtility.CombineUrl(list.RootFolder.ServerRelativeUrl, "Forms") :
              list.RootFolder.ServerRelativeUrl;
        }

        #region HasContentType
        /// <summary>
        /// IsChildOf holds for the ID itself and for derived IDs, so a list with a content type
        /// inheriting from contentType also counts; an exception while enumerating gives false.
        /// </summary>
        internal static bool HasContentType(SPList list, SPContentTypeId contentType)
        {
            bool found = false;
            try
            {
                foreach (SPContentType ct in list.ContentTypes)
                {
                    if (ct.Id.IsChildOf(contentType))
                    {
                        found = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            return found;
        }
        #endregion

        #region IsInfopathLibrary
        /// <summary>
        /// A list counts when its template is XMLForm or any of its content types derives from the
        /// XML document content type; an exception while enumerating gives false.
        /// </summary>
        internal static bool IsInfopathLibrary(SPList list)
        {
            bool isInfopathLibrary = false;
            if (list.BaseTemplate == SPListTemplateType.XMLForm)
            {
                isInfopathLibrary = true;
            }
            else
            {
                try
                {
                    foreach (SPContentType ct in list.ContentTypes)
                    {
                        if (ct.Id.IsChildOf(SPBuiltInContentTypeId.XMLDocument))
                        {
                            isInfopathLibrary = true;
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return isInfopathLibrary;
        }
        #endregion

        /// <summary>
        /// True for a document library whose root folder URL is FormServerTemplates, compared
        /// without regard to case.
        /// </summary>
        internal static bool IsFormServerTemplate(SPList list)
        {
            return list.BaseType == SPBaseType.DocumentLibrary &&
                    list.RootFolder.Url.Equals(
                    "FormServerTemplates", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the server-relative URL of the list's form for the given page type, or null when
        /// the list has none or the lookup throws.
        /// </summary>
        internal static string GetListFormUrl(this SPList list, PAGETYPE formType)
        {
            string retval = null;
            try
            {
                SPForm form = list.Forms[formType];
                if (form != null)
                {
                    retval = form.ServerRelativeUrl;
                }
            }
            catch (Exception)
            {
            }
            return retval;
        }
    }
}
