using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// Static utility methods to handle SPContentType.
    /// </summary>
    public sealed class ContentTypeUtility
    {
        private static readonly BrineRia.Common.Logging.ILog s_log = BrineRia.Common.Logging.LogFactory.GetLogger(typeof(ContentTypeUtility));
        /// <summary>
        /// Strings starting with "0x" are treated as ids and anything else as a name looked up in
        /// AvailableContentTypes. Failures are logged, not thrown, so callers must check for
        /// SPContentTypeId.Empty. The name must not be null, because StartsWith runs outside any
        /// try block.
        /// </summary>
        public static SPContentTypeId GetContentTypeId(SPWeb web, string name)
        {
            SPContentTypeId contentTypeId = SPContentTypeId.Empty;
            // The check is case-sensitive, so "0X01" falls through to the name lookup.
            if(name.StartsWith("0x"))
            {
                try
                {
                    // This branch only parses the string and never consults the web. A well-formed
                    // id is returned even when no such content type exists there.
                    contentTypeId = new SPContentTypeId(name);
                }
                catch(Exception exc)
                {
                    if(s_log.IsWarnEnabled)
                    {
                        s_log.Warn(string.Format("Could not find content type id with ID {0}.", name), exc);
                    }
                }
            }
            else
            {
                try
                {
                    SPContentType contentType = web.AvailableContentTypes[name];
                    if (null != contentType)
                    {
                        contentTypeId = contentType.Id;
                    }
                }
                catch(Exception exc)
                {
                    if(s_log.IsWarnEnabled)
                    {
                        s_log.Warn(string.Format("Could not find content type id with name {0} in web {1}.", name, web.Url), exc);
                    }
                }
            }
            return contentTypeId;
        }
        /// <summary>
        /// Try to get the value of the hidden ContentTypeId field.
        /// </summary>
        /// <param name="item">item to get id from</param>
        /// <returns>SPContentTypeId value if found, null if no value or empty.</returns>
        [Obsolete("Use SPListItem.ContentTypeId")]
        public static SPContentTypeId GetContentTypeId(SPListItem item)
        {
            // Lists without content types return Empty before the field is indexed at all.
            if(!item.ParentList.AllowContentTypes)
            {
                return SPContentTypeId.Empty;
            }
            object o = null;
            try
            {
              // The ArgumentException is swallowed, so o stays null and Empty is returned below.
              o = item["ContentTypeId"];
            }
            catch (ArgumentException)
            {
                // ignore error, probably an external list or list without ContentType
            }
            if (null == o)
            {
                return SPContentTypeId.Empty;
            }
            else
            {
                // The cast assumes the field holds a boxed SPContentTypeId. A value of any other
                // type throws InvalidCastException.
                return (SPContentTypeId)o;
            }
        }

        /// <summary>
        /// Retrieves the specified content type either by name or id.
        /// </summary>
        /// <param name="web">Current web to retrieve content type from</param>
        /// <param name="name">content type name or id</param>
        /// <returns>The specified content type.</returns>
        public static SPContentType GetContentType(SPWeb web, string name)
        {
            // Only this web's own ContentTypes collection is searched. Use GetAvailableContentType
            // to include types inherited from parent webs. The result is null when nothing is
            // found or the lookup fails.
            SPContentType contentType = null;
            if(name.StartsWith("0x"))
            {
                SPContentTypeId contentTypeId = SPContentTypeId.Empty;
                try
                {
                    contentTypeId = new SPContentTypeId(name);
                    contentType = web.ContentTypes[contentTypeId];
                }
                catch(Exception exc)
                {
                    if(s_log.IsWarnEnabled)
                    {
                        s_log.Warn(string.Format("Could not find content type with ID {0}.", name), exc);
                    }
                }
            }
            else
            {
                try
                {
                    contentType = web.ContentTypes[name];
                }
                catch(Exception exc)
                {
                    if(s_log.IsWarnEnabled)
                    {
                        s_log.Warn(string.Format("Could not find content type with name {0} in web {1}.", name, web.Url), exc);
                    }
                }
            }
            return contentType;
        }
        /// <summary>
        /// Retrieves the specified content type either by name or id.
        /// </summary>
        /// <param name="web">Current web to retrieve content type from</param>
        /// <param name="name">content type name or id</param>
        /// <returns>The specified content type.</returns>
        public static SPContentType GetAvailableContentType(SPWeb web, string name)
        {
            // AvailableContentTypes also covers types defined in parent webs, so this finds types
            // that GetContentType returns null for.
            SPContentType contentType = null;
            if(name.StartsWith("0x"))
            {
                SPContentTypeId contentTypeId = SPContentTypeId.Empty;
                try
                {
                    contentTypeId = new SPContentTypeId(name);
                    contentType = web.AvailableContentTypes[contentTypeId];
                }
                catch(Exception exc)
                {
                    if(s_log.IsWarnEnabled)
                    {
                        s_log.Warn(string.Format("Could not find content type with ID {0}.", name), exc);
                    }
                }
            }
            else
            {
                try
                {
                    contentType = web.AvailableContentTypes[name];
                }
                catch(Exception exc)
                {
                    if(s_log.IsWarnEnabled)
                    {
                        s_log.Warn(string.Format("Could not find content type with name {0} in web {1}.", name, web.Url), exc);
                    }
                }
            }
            return contentType;
        }

        /// <summary>
        /// Try to parse content type id from string.
        /// </summary>
        /// <param name="contentTypeId">content type id string</param>
        /// <returns>the matching content type id or empty id if parsing failed.</returns>
        public static SPContentTypeId TryGetContentTypeId(string contentTypeId)
        {
            // Null or empty input returns Empty without logging. Only malformed ids produce a
            // warning.
            SPContentTypeId id = SPContentTypeId.Empty;
            if(!String.IsNullOrEmpty(contentTypeId))
            {
                try
                {
                    id = new SPContentTypeId(contentTypeId);
                }
                catch(Exception exc)
                {
                    if(s_log.IsWarnEnabled)
                    {
                        s_log.Warn(string.Format("Could not parse content type id {0}", contentTypeId), exc);
                    }
                }
            }
            return id;
        }
        /// <summary>
        /// Does the id match the folder id (include all derivates)?
        /// </summary>
        /// <param name="ctId">content type id.</param>
        /// <returns></returns>
        public static bool IsFolder(SPContentTypeId ctId)
        {
            // Folder itself and every type derived from it count as folders.
            return ctId.IsChildOf(SPBuiltInContentTypeId.Folder);
        }

        /// <summary>
        /// Does the id match the folder id but not derivate to dicussion folder (include all other derivates)?
        /// </summary>
        /// <param name="ctId">content type id.</param>
        /// <returns></returns>
        public static bool IsNonDiscussionFolder(SPContentTypeId ctId)
        {
            if (!IsFolder(ctId))
            {
                return false;
            }
            // Discussion folders also pass IsFolder, so they are filtered out only after that
            // check.
            return !ctId.IsChildOf(SPBuiltInContentTypeId.Discussion);
        }

        /// <summary>
        /// Method to find existing "parent" content type of the specified contenttype id within the specified web.
        /// </summary>
        /// <param name="web">Current SPWeb.</param>
        /// <param name="idToFind">Content type to start with to the top item.</param>
        /// <returns>SPContentType 'item' was found (or created) that was on same branch as the specified child element.</returns>
        internal static SPContentType FindExistingParentContentType(SPWeb web, SPContentTypeId idToFind)
        {
            // The web's AvailableContentTypes is used, so types inherited from parent webs can
            // match.
            if (null == web)
            {
                throw new ArgumentNullException("web", "Unable to retrieve available ContentTypes from missing web.");
            }

            return FindExistingParentContentType(web.AvailableContentTypes, idToFind);
        }

        /// <summary>
        /// Method to find existing "parent" content type of the specified contenttype id within the specified list.
        /// </summary>
        /// <param name="list">Current SPList to use.</param>
        /// <param name="idToFind">Content type to start with to the top item.</param>
        /// <returns>SPContentType 'item' was found (or created) that was on same branch as the specified child element.</returns>
        internal static SPContentType FindExistingParentContentType(SPList list, SPContentTypeId idToFind)
        {
            if (null == list)
            {
                throw new ArgumentNullException("list", "Unable to retrieve ContentTypes from missing list.");
            }
            // Only the list's own content types are searched.
            return FindExistingParentContentType(list.ContentTypes, idToFind);
        }

        /// <summary>
        /// Method to find existing "parent" content type of the specified contenttype id within the collection of ContentTypes.
        /// </summary>
        /// <param name="availableContentTypes">Collection to retrieve ContentType from.</param>
        /// <param name="idToFind">Content type to start with to the top item.</param>
        /// <returns>SPContentType 'item' was found (or created) that was on same branch as the specified child element.</returns>
        /// <remarks>
        /// If the specified ContentType was not derived from 'Item' exception is thrown.
        /// </remarks>
        internal static SPContentType FindExistingParentContentType(SPContentTypeCollection availableContentTypes, SPContentTypeId idToFind)
        {
            if(null == availableContentTypes)
            {
                throw new ArgumentNullException("availableContentTypes", "Unable to retrieve ContentTypes from missing (null) AvailableContentTypes.");
            }

            try
            {
                // The walk starts with idToFind itself, so an exact match wins over any ancestor.
                SPContentTypeId parentType = idToFind;
                SPContentTypeId lastType = SPContentTypeId.Empty;

                // Parent drops the last segment of the id at each step. The loop ends when Parent
                // stops changing or reaches Empty, which prevents an endless loop at the root.
                while (!parentType.Equals(lastType) && parentType != SPContentTypeId.Empty)
                {
                    // A missing id is expected to yield null here. Any exception ends the walk
                    // through the catch below.
                    if (null != availableContentTypes[parentType]) // id in available see if contenttype is present
                    {
                        SPContentType parentContentType = availableContentTypes[parentType];
                        if (s_log.IsDebugEnabled)
                        {
                            s_log.Debug(string.Format("best matching ContentType: '{0}' ({1})", parentContentType.Name, parentContentType.Id));
                        }
                        return parentContentType;
                    }
                    // else go one level up
                    if (s_log.IsDebugEnabled)
                    {
                        s_log.Debug(string.Format("\tunknown SPContentTypeId: '{0}'. Searching parent ContentTypeId ...", parentType));
                    }
                    lastType = parentType;
                    parentType = parentType.Parent;
                }
            }
            catch (Exception exc)
            {
                // Every failure inside the walk surfaces as ApplicationException, with the
                // original exception kept as the inner exception.
                throw new ApplicationException("Unable to retrieve parent ContentType due to some errors", exc);
            }
            // This is reached only when no level of the hierarchy exists in the collection.
            throw new ApplicationException("Given ContenType was not derived from Contenttype 'Item' (ID: 0x01)");
        }
        /// <summary>
        /// Checks if the given list has the given ContentType available.
        /// </summary>
        internal static bool HasListContentType(SPList list, SPContentTypeId id)
        {
            // This uses the same direct-parent matching rule as GetContentTypeFromList.
            return null != GetContentTypeFromList(list, id);
        }
        /// <summary>
        /// Gets the given ContentType from the list.
        /// </summary>
        public static SPContentType GetContentTypeFromList(SPList list, SPContentTypeId id)
        {
            if (null == list || null == list.ContentTypes)
            {
                return null;
            }

            //SPList.ContentTypes includes all parent ctypes, so match by parent
            foreach (SPContentType ct in list.ContentTypes)
            {
                SPContentTypeId ctId = ct.Id;
                // Only list types whose immediate parent equals id match. A list type with exactly
                // id, or a deeper descendant, does not. The first match in collection order wins.
                if (ctId.Parent.Equals(id))
                {
                    return ct;
                }
            }
            return null;
        }
        public static SPContentTypeId FindContentTypeInList(SPList list, SPContentTypeId siteContentTypeId)
        {
            return FindContentTypeInList(list.ContentTypes, siteContentTypeId);
        }
        public static SPContentTypeId FindContentTypeInList(SPContentTypeCollection listContentTypes, SPContentTypeId siteContentTypeId)
        {
            // The best match is accepted only if it equals or descends from the site id. Otherwise
            // the site id is returned unchanged, even though the list has no such type.
            SPContentTypeId contentTypeId = listContentTypes.BestMatch(siteContentTypeId);
            if (contentTypeId == siteContentTypeId || contentTypeId.IsChildOf(siteContentTypeId))
            {
                return contentTypeId;
            }
            return siteContentTypeId;
        }

        /// <summary>
        /// Fix missing contenttypes binding on item.
        /// </summary>
        /// <param name="item">Item to fix binding for.</param>
        /// <param name="targetContentTypeId">Expected ContentTypeId of the item.</param>
        /// <returns>True if any changes where made to item.</returns>
        public static bool AssignContentType(SPListItem item, SPContentTypeId targetContentTypeId)
        {
            SPList list = item.ParentList;
            // Lists without content types are never changed.
            if (!list.AllowContentTypes)
            {
                return false;
            }
            bool changed = false;
            SPContentTypeId sourceContentTypeId = item.ContentTypeId;
            // The item is rebound when it has no content type or its current one is not under the
            // target. Only the field value is set here; the caller must still update the item to
            // persist it.
            if (sourceContentTypeId == SPContentTypeId.Empty || !targetContentTypeId.IsParentOf(sourceContentTypeId))
            {
                SPContentTypeId listContentTypeId = FindContentTypeInList(item.ParentList, targetContentTypeId);
                // The list-level id is written, not the site id, whenever the list holds a
                // matching child type.
                item[SPBuiltInFieldId.ContentTypeId] = listContentTypeId;
                changed = true;
            }
            return changed;
        }
    }
}
