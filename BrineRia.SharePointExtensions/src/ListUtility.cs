/*
 * Static helpers that find SharePoint lists and list templates in an SPWeb and sort lists into
 * kinds by base template, root-folder URL, title or template feature. GetList, GetListById and
 * GetSitePagesLibrary catch lookup errors and return null, so callers must test for null.
 * GetListByUrl does not catch: it lets web.GetList throw. AddList builds on these lookups. It
 * reuses an existing list only when the list's template feature matches the requested feature id
 * or an earlier one, and otherwise creates the list. The Is* predicates only read list properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions
{
    public static class ListUtility
    {
        /// <summary>
        /// IsMicrofeedList compares this with SPList.TemplateFeatureId, and a list must also have
        /// base template 544 to match.
        /// </summary>
        private static readonly Guid MicrofeedTemplateFeatureId = new Guid("ea23650b-0340-4708-b465-441a41c37af7");

        /// <summary>
        /// Shared logger that GetList and AddList use to trace lookup fallbacks and list creation.
        /// </summary>
        private static ILog s_log = LogFactory.GetLogger(typeof(ListUtility));

        /// <summary>
        /// Resolves listName in one of two ways. If StringUtility.IsGuid accepts it, it is looked
        /// up as an id in web.Lists. Otherwise it is tried as a URL relative to the web and then,
        /// if that throws, as a list title. Every failure is caught and ends in null, so a
        /// GUID-looking string is never tried as a URL or title.
        /// </summary>
        internal static SPList GetList(SPWeb web, string listName)
        {
            SPList list = null;

            if (StringUtility.IsGuid(listName, true))
            {
                try
                {
                    list = web.Lists[new Guid(listName)];
                }
                catch (Exception)
                { }
            }
            else
            {
                // CombineUrl joins the web's server-relative URL and the name with a single slash,
                // e.g. '/sites/a' and 'Lists/Tasks' give '/sites/a/Lists/Tasks'.
                string serverRelativeUrl = SPUrlUtility.CombineUrl(web.ServerRelativeUrl, listName);
                try
                {
                    list = web.GetList(serverRelativeUrl);
                }
                catch (Exception)
                {
                    s_log.Debug(string.Format("List with Url {0} not found, try by name ..", serverRelativeUrl));
                    try
                    {
                        // The title lookup is the last fallback. The indexer throws for an unknown
                        // title, which is caught below and leaves list null.
                        list = web.Lists[listName];
                    }
                    catch (Exception)
                    {
                        s_log.Debug(string.Format("List with Title {0} not found", listName));
                    }
                }
            }

            return list;
        }

        
        /// <summary>
        /// Returns null instead of throwing when the id is not in web.Lists or the lookup fails for
        /// any other reason.
        /// </summary>
        public static SPList GetListById(SPWeb web, Guid listId)
        {
            try
            {
                
                return web.Lists[listId];
            }
            catch (Exception)
            { }

            return null;
        }

        /// <summary>
        /// Returns the list at the 'SitePages' URL only if its base template is WebPageLibrary. A
        /// missing list (GetListByUrl throws and the catch absorbs it) or any other template gives
        /// null.
        /// </summary>
        public static SPList GetSitePagesLibrary(SPWeb web)
        {
            SPList sitePages = null;
            try
            {
                sitePages = GetListByUrl(web, "SitePages");
                if (sitePages != null)
                {
                    if(sitePages.BaseTemplate != SPListTemplateType.WebPageLibrary)
                    {
                        sitePages = null;
                    }
                }
            }
            catch
            {

            }

            return sitePages;
        }

        /// <summary>
        /// Throws through Assert for a null web or name. Unlike GetList, it does not catch the
        /// exception that web.GetList raises when no list lives at the combined URL.
        /// </summary>
        public static SPList GetListByUrl(SPWeb web, string listUrlName)
        {
            Assert.NotNull(web, "web");
            Assert.NotNull(listUrlName, "listUrlName");

            string serverRelativeUrl = SPUrlUtility.CombineUrl(web.ServerRelativeUrl, listUrlName);
            return web.GetList(serverRelativeUrl);
        }
		/// <summary>
		/// Shorthand that skips hidden lists and ignores Quick Launch, so it returns the first
		/// visible list with this base template, or null.
		/// </summary>
		public static SPList GetListByType(SPWeb web, SPListTemplateType listtype){
			return GetListByType(web, listtype, false, false);
		}
        /// <summary>
        /// Returns the first list, in web.Lists order, that passes all three filters, or null if
        /// none does. SPListTemplateType.Invalid works as a wildcard for the template, so (Invalid,
        /// true, false) returns the first visible list shown on Quick Launch.
        /// </summary>
        public static SPList GetListByType(SPWeb web, SPListTemplateType template, bool onQuickLaunch, bool includeHidden)
        {
            SPList list = null;

            SPListCollection listCollection = web.Lists;

            if (listCollection != null)
            {
                foreach (SPList l in listCollection)
                {
                    if (!includeHidden && l.Hidden)
                        continue;

                    if (template != SPListTemplateType.Invalid && l.BaseTemplate != template)
                        continue;

                    if ( onQuickLaunch && !l.OnQuickLaunch)
                        continue;

                    list = l;
                    break;        
                }
            }
            return list;
        }

        /// <summary>
        /// Makes sure a list exists for a feature. It first looks the list up by localized title,
        /// then by URL. An SPException or FileNotFoundException from those lookups counts as not
        /// found, and any other exception propagates. An existing list is returned only if its
        /// TemplateFeatureId equals featureId or one of previousVersionFeatureIds; otherwise an
        /// Exception is thrown. newListCreated is set to true only when the list is created here.
        /// </summary>
        internal static SPList AddList(SPWeb web, string urlName, string title, string description, Guid featureId, Guid[] previousVersionFeatureIds, int templateType, out bool newListCreated)
        {
            SPList list = null;
            newListCreated = false;

            s_log.Debug( string.Format("Adding list Url='{0}', Title='{1}' for feature Id='{2}'", urlName, title, featureId.ToString("D")) );

            try
            {
                // The title is localized to the web's language before it is matched, so a resource
                // expression passed as the title is compared in its resolved form.
                list = SharePointUtility.GetList(web, SPUtility.GetLocalizedString(title, null, web.Language));
                if (list == null)
                {
                    list = GetListByUrl(web, urlName);
                }
            } 
            catch (SPException ex)
            {
                s_log.Warn(string.Format("Adding list with Title='{0}', does not exist.  Creating it now. ", title), ex);
            }
            catch (FileNotFoundException ex)
            {
                s_log.Warn(string.Format("Adding list with Title='{0}', does not exist.  Creating it now. ", title), ex);
            }
            if (list != null)
            {
                s_log.Info(string.Format("List with UrlName '{0}' or title '{1}' already exists", urlName, title));

                // Example: an existing list with TemplateFeatureId A, featureId B and
                // previousVersionFeatureIds {A} passes the loop below and is reused. With a null
                // or empty array the same list fails the check and the method throws.
                bool existingListFeatureIdMatch = ( list.TemplateFeatureId.Equals(featureId));
                if (!existingListFeatureIdMatch && previousVersionFeatureIds != null && previousVersionFeatureIds.Length > 0)
                {
                    for (int i = 0; i < previousVersionFeatureIds.Length; i++)
                    {
                        Guid olderId = previousVersionFeatureIds[i];
                        if (list.TemplateFeatureId.Equals(olderId))
                        {
                            existingListFeatureIdMatch = true;
                            break;
                        }
                    }
                }
                if(!existingListFeatureIdMatch)
                {
                    s_log.Error(string.Format("List with title '{0}' already exists. But the list's FeatureIds are not compatible. Url: '{1}', OriginalListFeatureId: '{2}', NewListFeatureId: '{3}'", new object[] { title, urlName, list.TemplateFeatureId, featureId }));
                    throw new Exception(string.Format("List with title '{0}' already exists. But the list's FeatureIds are not compatible. Url: '{1}', OriginalListFeatureId: '{2}', NewListFeatureId: '{3}'", new object[] { title, urlName, list.TemplateFeatureId, featureId }));
                }
            }
            else
            {
                s_log.Debug(string.Format("Adding list with Title='{0}', does not exist.  Creating it now.", title));

                // The feature id is passed as a 'D' format string (hyphenated, no braces). The
                // list is then read back by the returned id so the caller receives the stored list
                // object.
                Guid id = web.Lists.Add(title, description, urlName, featureId.ToString("D"), templateType, null);
                newListCreated = true;

                list = web.Lists[id];
            }
            s_log.Info(string.Format("Successfully added list Url='{0}', Title='{1}' for feature Id='{2}'.", urlName, title, featureId.ToString("D")));
            return list;
        }

        /// <summary>
        /// True for the Tasks and GanttTasks templates and for base template 171.
        /// </summary>
        public static bool IsTaskBasedList(SPList list)
        {
            return list.BaseTemplate == SPListTemplateType.Tasks
                || list.BaseTemplate == SPListTemplateType.GanttTasks
                || list.BaseTemplate == (SPListTemplateType)171
                ;
        }

        public static bool IsCatalogList(SPList list)
        {
            return list.BaseTemplate == SPListTemplateType.MasterPageCatalog
                || list.BaseTemplate == SPListTemplateType.ListTemplateCatalog
                || list.BaseTemplate == SPListTemplateType.WebTemplateCatalog
                || list.BaseTemplate == SPListTemplateType.SolutionCatalog
                || list.BaseTemplate == SPListTemplateType.ThemeCatalog
                || list.BaseTemplate == SPListTemplateType.DesignCatalog
                || list.BaseTemplate == SPListTemplateType.AppDataCatalog
                ;
        }

        public static bool IsWorkflowList(SPList list)
        {
            return list.BaseTemplate == SPListTemplateType.NoCodeWorkflows
                || list.BaseTemplate == SPListTemplateType.WorkflowProcess
                || list.BaseTemplate == SPListTemplateType.WorkflowHistory
                || list.BaseTemplate == SPListTemplateType.NoCodePublic
                ;
        }

        /// <summary>
        /// An XMLForm base template decides the result at once. For any other list, a content type
        /// derived from XMLDocument is enough. If reading the content types throws, the result is
        /// false.
        /// </summary>
        public static bool IsInfopathLibrary(SPList list)
        {
            bool isInfopathLibrary = false;

            if (list.BaseTemplate == SPListTemplateType.XMLForm)
            {
                isInfopathLibrary = true; // automatically is an infopath library.  No other checking needed
            }
            else
            {
                try
                {
                    // Walk the content types if this is a form library, looking of the XmlDocument (a.k.a Infopath) content type
                    foreach (SPContentType type in list.ContentTypes)
                    {
                        if (type.Id.IsChildOf(SPBuiltInContentTypeId.XMLDocument))
                        {
                            isInfopathLibrary = true;
                            break;
                        }
                    }
                }
                catch (Exception)
                { }
            }
            return isInfopathLibrary;
        }

        /// <summary>
        /// Matches only document libraries whose root folder URL is 'FormServerTemplates', ignoring
        /// case. Other list types with that folder name do not count.
        /// </summary>
        internal static bool IsFormServerTemplate(SPList list)
        {
            return list.BaseType == SPBaseType.DocumentLibrary
                   && list.RootFolder.Url.Equals("FormServerTemplates", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsSitePagesList(SPList list)
        {
            return list.BaseTemplate == SPListTemplateType.WebPageLibrary
                && list.RootFolder.Url.Equals("SitePages", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsStyleAssetsLibrary(SPList list)
        {
            return list.IsSiteAssetsLibrary;
        }

        /// <summary>
        /// Broader than IsSitePagesList: any WebPageLibrary counts, whatever its root folder URL.
        /// </summary>
        public static bool IsWikiList(SPList list)
        {
            return list.BaseTemplate == SPListTemplateType.WebPageLibrary;
        }

        /// <summary>
        /// Only lists in the site collection's root web can match, and their root folder URL must
        /// equal 'Style Library', ignoring case.
        /// </summary>
        public static bool IsStyleLibrary(SPList list)
        {
            if (!list.ParentWeb.IsRootWeb)
            {
                // not the root web
                return false;
            }

            String rootFolderUrl = list.RootFolder.Url;

            return rootFolderUrl.Equals("Style Library", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsMicrofeedList(SPList list)
        {
            return list.BaseTemplate == (SPListTemplateType)544 && list.TemplateFeatureId == MicrofeedTemplateFeatureId;
        }

        /// <summary>
        /// The list must be a GenericList, and the title comparison is exact and case-sensitive.
        /// </summary>
        internal static bool IsTaxonomyHiddenList(SPList list)
        {
            return list.BaseTemplate == SPListTemplateType.GenericList && list.Title == "TaxonomyHiddenList";
        }

        /// <summary>
        /// Covers every template in IsCatalogList and every template in IsWorkflowList except
        /// WorkflowHistory. It adds user information, base template 140, the web part catalog and
        /// the taxonomy hidden list.
        /// </summary>
        public static bool IsSystemList(SPList list)
        {
            return list.BaseTemplate == SPListTemplateType.UserInformation
                || list.BaseTemplate == SPListTemplateType.MasterPageCatalog
                || list.BaseTemplate == SPListTemplateType.NoCodeWorkflows
                || list.BaseTemplate == SPListTemplateType.WorkflowProcess
                || list.BaseTemplate == (SPListTemplateType)140
                || list.BaseTemplate == SPListTemplateType.WebPartCatalog
                || list.BaseTemplate == SPListTemplateType.ListTemplateCatalog
                || list.BaseTemplate == SPListTemplateType.WebTemplateCatalog
                || list.BaseTemplate == SPListTemplateType.SolutionCatalog
                || list.BaseTemplate == SPListTemplateType.ThemeCatalog
                || list.BaseTemplate == SPListTemplateType.NoCodePublic
                || list.BaseTemplate == SPListTemplateType.DesignCatalog
                || list.BaseTemplate == SPListTemplateType.AppDataCatalog
                || IsTaxonomyHiddenList(list)
                ;
        }

        /// <summary>
        /// Turns a template given as a number or as an SPListTemplateType name (case-insensitive)
        /// into its integer id. Examples: '100' gives 100 through TryParse, 'genericlist' gives
        /// (int)SPListTemplateType.GenericList, an unknown name gives null, and a null or empty
        /// string gives 0 rather than null.
        /// </summary>
        public static int? GetListTemplateId(string templateName)
        {
            if (String.IsNullOrEmpty(templateName))
            {
                return 0;
            }

            int listTemplateId;
            if (!Int32.TryParse(templateName, out listTemplateId))
            {
                try
                {
                    SPListTemplateType template = (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), templateName, true);
                    listTemplateId = (int)template;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            return listTemplateId;
        }

        /// <summary>
        /// Scans web.ListTemplates in order and returns the first template of this type, or null.
        /// </summary>
        public static SPListTemplate GetListTemplate(SPWeb web, SPListTemplateType listType)
        {
            SPListTemplate template = null;

            SPListTemplateCollection templateCollection = web.ListTemplates;

            foreach (SPListTemplate item in templateCollection)
            {
                if (item.Type == listType)
                {
                    template = item;
                    break;
                }
            }

            return template;
        }

        /// <summary>
        /// Finds a template whose InternalName or Name equals templateName, ignoring case. With
        /// customOnly, the search runs over the site's custom templates for this web and still
        /// skips any item not flagged IsCustomTemplate. Without it, all of the web's templates are
        /// searched. A null or empty name gives null.
        /// </summary>
        public static SPListTemplate GetListTemplate(SPWeb web, string templateName, bool customOnly)
        {
            if (String.IsNullOrEmpty(templateName))
            {
                return null;
            }

            SPListTemplate template = null;

            SPListTemplateCollection templateCollection = customOnly ? web.Site.GetCustomListTemplates(web) : web.ListTemplates;

            foreach (SPListTemplate item in templateCollection)
            {
                if (!customOnly || item.IsCustomTemplate)
                {
                    if (String.Equals(item.InternalName, templateName, StringComparison.OrdinalIgnoreCase) ||
                        String.Equals(item.Name, templateName, StringComparison.OrdinalIgnoreCase))
                    {
                        template = item;
                        break;
                    }
                }
            }

            return template;
        }

    }
}
