/*
 * Copies the items of one SharePoint list into another, optionally only those shown by a view
 * named in SourceView, copying field values, document content and attachments, then checking in,
 * publishing or approving each copy as Options allows. Lookup fields that point to their own list
 * are filled in a second pass. During the per-item copy those target fields are excluded from
 * value copying, each copy's source lookup IDs are recorded, and a source-to-target item ID map is
 * built. After all items exist, each target item is reloaded and its self-lookups are rewritten
 * with the mapped IDs. InitializeLookupMappings must run before the per-item loop, because
 * CopyItem and GetTargetFieldPredicate read the shared lookup fields it sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions
{
    public sealed class ItemCopier
    {
        private static ILog s_log = LogFactory.GetLogger(typeof(ItemCopier));

        /// <summary>
        /// Holds the self-lookup values read from one source item. It is stored in
        /// lookupFieldValues under the ID of the target item they must be written to.
        /// </summary>
        private class FieldLookupMappings
        {
            private int itemid;
            public int ItemId
            {
                get
                {
                    return itemid;
                }
                set
                {
                    itemid = value;
                }
            }

            public IList<FieldLookupMapping> Mappings
            {
                get
                {
                    return mappings;
                }
            }

            IList<FieldLookupMapping> mappings = new List<FieldLookupMapping>();

            internal void AddMapping(FieldLookupMapping mapping)
            {
                if (mapping != null)
                {
                    mappings.Add(mapping);
                }
            }

            /// <summary>
            /// Each pair maps a target field ID (key) to a source field ID (value). The source
            /// item's value is read from the source field and recorded under the target field.
            /// Pairs whose source value is null add nothing, because Create returns null and
            /// AddMapping ignores it.
            /// </summary>
            internal void AddMappingsFromFields(IDictionary<Guid, Guid> fieldMappings, SPListItem sourceItem)
            {
                foreach (KeyValuePair<Guid, Guid> kvp in fieldMappings)
                {
                    AddMapping(FieldLookupMapping.Create(kvp.Key, sourceItem, kvp.Value));
                }
            }
        }

        /// <summary>
        /// The lookup item IDs that one source item held in one self-lookup field, kept under the
        /// target field that must receive them once every item has a target ID.
        /// </summary>
        private class FieldLookupMapping
        {
            Guid field;
            IList<int> lookupIds = new List<int>();

            internal FieldLookupMapping(Guid targetField)
            {
                field = targetField;
            }

            public Guid Field
            {
                get
                {
                    return field;
                }
            }

            public IList<int> LookupIds
            {
                get
                {
                    return lookupIds;
                }
            }

            /// <summary>
            /// Returns null when the source value is null, so empty lookups are never rewritten
            /// later. Multi-value and single-value lookups are read directly. Any other value is
            /// parsed from its string form, so "3;#Title" yields lookup ID 3.
            /// </summary>
            internal static FieldLookupMapping Create(Guid targetField, SPListItem item, Guid fieldId)
            {
                object val = item[fieldId];
                if (val == null)
                {
                    return null;
                }

                FieldLookupMapping map = new FieldLookupMapping(targetField);

                if (val is SPFieldLookupValueCollection)
                {
                    map.AddLookupId((SPFieldLookupValueCollection)val);
                }
                else if (val is SPFieldLookupValue)
                {
                    map.AddLookupId((SPFieldLookupValue)val);
                }
                else
                {
                    map.AddLookupId(new SPFieldLookupValueCollection(val.ToString()));
                }

                return map;
            }

            public void AddLookupId(int id)
            {
                lookupIds.Add(id);
            }

            public void AddLookupId(SPFieldLookupValue val)
            {
                if (val != null)
                {
                    lookupIds.Add(val.LookupId);
                }
            }

            public void AddLookupId(SPFieldLookupValueCollection vals)
            {
                if (vals != null)
                {
                    foreach (SPFieldLookupValue val in vals)
                    {
                        if (val != null)
                        {
                            lookupIds.Add(val.LookupId);
                        }
                    }
                }
            }

            /// <summary>
            /// Translates each recorded source item ID through the source-to-target map. IDs that
            /// have no mapped target are dropped. For example, IDs [3, 7] with mappings {3→12} give
            /// one value with ID 12 and empty text. Returns null when no IDs were recorded, which
            /// clears the target field when assigned.
            /// </summary>
            public SPFieldLookupValueCollection GetMappedLookupValue(IDictionary<int, int> mappings)
            {
                SPFieldLookupValueCollection vals = null;
                if (LookupIds != null && LookupIds.Count > 0)
                {
                    vals = new SPFieldLookupValueCollection();
                    int mapped;
                    foreach (int id in LookupIds)
                    {
                        if (mappings.TryGetValue(id, out mapped))
                        {
                            vals.Add(new SPFieldLookupValue(mapped, string.Empty));
                        }
                    }
                }
                return vals;
            }
        }

        /// <summary>
        /// Flags to define the handling of the copied list items.
        /// </summary>
        [Flags]
        public enum CopyOptions
        {
            /// <summary>
            /// No specific option selected.
            /// All items will be copied.
            /// </summary>
            None = 0,
            /// <summary>
            /// Items will be updated if an item with the same name or id already exists.
            /// </summary>
            Overwrite = 1,
            /// <summary>
            /// Copied items will be checked in.
            /// </summary>
            Checkin = 2,
            /// <summary>
            /// Copied items will be published if list supports enabled publishing (<see cref="Microsoft.SharePoint.SPList.EnableMinorVersions"/>).
            /// </summary>
            Publish = 4,
            /// <summary>
            /// Copied items will be approved if list supports enabled moderating (<see cref="Microsoft.SharePoint.SPList.EnableModeration"/>).
            /// </summary>
            Approve = 8,
            /// <summary>
            /// All options will be used.
            /// </summary>
            All = 0xFFFF
        }

        /// <summary>
        /// Callers create an instance here, set the optional properties, then call Copy. Both lists
        /// are only checked for null when Copy() runs.
        /// </summary>
        public static ItemCopier Create(SPList sourceList, SPList targetList)
        {
            return new ItemCopier(sourceList, targetList);
        }

        private ItemCopier(SPList sourceList, SPList targetList)
        {
            this.sourceList = sourceList;
            this.targetList = targetList;
        }

        SPList sourceList;
        SPList targetList;
        string sourceView;
        CopyOptions copyOptions;
        bool includeAttachments;

        Predicate<SPField> sourcefieldPredicate;
        Predicate<SPField> targetfieldPredicate;

        /// <summary>
        /// Target self-lookup field ID → matching source field ID. It is null when either list has
        /// no self-lookups or none match, and that null disables the whole second pass.
        /// </summary>
        IDictionary<Guid, Guid> lookupFieldMapping;
        /// <summary>
        /// Source item ID → target item ID, filled as each item is saved and used to translate
        /// lookup IDs after the loop.
        /// </summary>
        IDictionary<int, int> lookupItemMapping;
        /// <summary>
        /// Target item ID → the self-lookup values read from its source item, written back after
        /// every item has been copied.
        /// </summary>
        IDictionary<int, FieldLookupMappings> lookupFieldValues;

        /// <summary>
        /// <see cref="SPView.Title"/> of the <see cref="SPView"/> that contains the items to be copied.
        /// </summary>
        public string SourceView { get { return sourceView; } set { sourceView = value; } }

        /// <summary>
        /// Sets a predicate to filter all source fields before copying.
        /// </summary>
        public Predicate<SPField> SourceFieldPredicate { get { return sourcefieldPredicate; } set { sourcefieldPredicate = value; } }

        /// <summary>
        /// Sets a predicate to filter all target fields before copying.
        /// </summary>
        public Predicate<SPField> TargetFieldPredicate { get { return targetfieldPredicate; } set { targetfieldPredicate = value; } }

        /// <summary>
        /// <see cref="CopyOptions"/>.
        /// </summary>
        public CopyOptions Options { get { return copyOptions; } set { copyOptions = value; } }

        /// <summary>
        /// When set to <c>true</c> all attachments will be copied.
        /// </summary>
        public bool IncludeAttachments { get { return includeAttachments; } set { includeAttachments = value; } }

        /// <summary>
        /// Copies the selected items into the target list.
        /// </summary>
        /// <returns>The number of copied items.</returns>
        public int Copy()
        {
            return CopyItems();
        }

        /// <summary>
        /// Copies a caller-supplied item collection, skipping the SourceView selection and the null
        /// assertions done in CopyItems().
        /// </summary>
        internal int Copy(SPListItemCollection sourceItems)
        {
            return CopyItems(sourceItems);
        }

        /// <summary>
        /// Chooses the items to copy: the whole list when SourceView is empty, otherwise the items
        /// of the view with that title. A view title that cannot be found raises
        /// ApplicationException before anything is copied.
        /// </summary>
        private int CopyItems()
        {
            Assert.NotNull(sourceList, "Source List must not be empty");
            Assert.NotNull(targetList, "Target list must not be empty");

            SPWeb web = sourceList.ParentWeb;

            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(string.Format("Get Gallery Items from web '{0}' in list '{1}'.", web.Url, sourceList.Title));
            }

            string viewName = SourceView;
            SPListItemCollection sourceItems = null;
            if (string.IsNullOrEmpty(viewName))
            {
                sourceItems = sourceList.Items;
            }
            else
            {
                SPView view = SharePointUtility.GetView(sourceList, viewName);
                if (view == null)
                {
                    throw new ApplicationException(string.Format("View {2} in list not found {1}",
                        web.ServerRelativeUrl, sourceList.Title, viewName));
                }

                sourceItems = sourceList.GetItems(view);
            }

            return CopyItems(sourceItems);
        }

        /// <summary>
        /// Returns -1 when there is nothing to copy (null or empty collection), otherwise the
        /// number of items CopyItem reported as copied. Items skipped because they already exist
        /// without Overwrite are not counted.
        /// </summary>
        private int CopyItems(SPListItemCollection sourceItems)
        {
            int copiedItems = -1;

            SPWeb web = sourceList.ParentWeb;

            // Access-denied errors are made to surface as exceptions during the copy, so they
            // reach the catch below. The previous setting is restored in finally, whatever the
            // outcome.
            bool catchdenied = SPSecurity.CatchAccessDeniedException;

            try
            {
                SPSecurity.CatchAccessDeniedException = false;

                if (sourceItems != null && sourceItems.Count > 0)
                {
                    // Must run before the loop. It decides whether self-lookup values are
                    // deferred, and it resets the maps so a second Copy call starts from empty
                    // state.
                    InitializeLookupMappings(sourceItems.Count);

                    if (s_log.IsDebugEnabled)
                    {
                        s_log.Debug(string.Format("Copy {2} Items from web '{0}' list '{1}' into list '{3}'.",
                            web.Url, sourceList.Title, sourceItems.Count, targetList.Title));
                    }

                    copiedItems = 0;
                    foreach (SPListItem sourceItem in sourceItems)
                    {
                        bool success = CopyItem(sourceItem, null);
                        if (success)
                        {
                            copiedItems++;
                        }
                    }

                    // If we had any lookup fields to self, we stored the mapping 
                    // @see InitializeLookupMappings create the mappings and set the missing lookup values.
                    if (lookupFieldValues != null)
                    {
                        // Second pass: every target item now exists, so each source lookup ID can
                        // be translated into a target ID. The item is fetched again by ID and
                        // saved with SystemUpdate(false), so no new version is created.
                        foreach (KeyValuePair<int, FieldLookupMappings> kvp in lookupFieldValues)
                        {
                            SPListItem item = targetList.GetItemById(kvp.Key);
                            FieldLookupMappings lookupMappings = kvp.Value;

                            foreach (FieldLookupMapping lookupMapping in lookupMappings.Mappings)
                            {
                                Guid id = lookupMapping.Field;
                                item[id] = lookupMapping.GetMappedLookupValue(lookupItemMapping);
                            }

                            item.SystemUpdate(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception. The count in the message
                // is the number copied before the failure, or -1 when the failure came before the
                // loop.
                throw new Exception(string.Format("Failed to copy {2} Gallery Items from web '{0}' list '{1}' into list '{3}'.",
                    web.Url, sourceList.Title, copiedItems, targetList.Title), ex);
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = catchdenied;
            }

            return copiedItems;
        }

        /// <summary>
        /// The capacity is the source item count, since at most one entry per copied item is added
        /// to each map. Without field mappings, both maps are nulled so CopyItem records nothing.
        /// </summary>
        private void InitializeLookupMappings(int capacity)
        {
            lookupFieldMapping = GetFieldMappings();
            if (lookupFieldMapping != null)
            {
                s_log.Debug(string.Format("Found {0} lookup mappings.", lookupFieldMapping.Count));
                lookupFieldValues = new Dictionary<int, ItemCopier.FieldLookupMappings>(capacity);
                lookupItemMapping = new Dictionary<int, int>(capacity);
            }
            else
            {
                s_log.Debug(string.Format("No lookup mappings."));
                lookupFieldValues = null;
                lookupItemMapping = null;
            }
        }

        /// <summary>
        /// Returns false only for a null source item or an existing document when Overwrite is not
        /// set. Every other path updates the target, records lookup data and finalizes it.
        /// </summary>
        private bool CopyItem(SPListItem sourceItem, string targetFolder)
        {
            if (sourceItem == null)
            {
                if (s_log.IsInfoEnabled)
                {
                    s_log.Info(string.Format("No source item found."));
                }
                return false;
            }

            SPList list = targetList;
            SPWeb web = list.ParentWeb;

            SPListItem targetItem = null;

            // targetItemId starts at 0, so execution enters the branch that creates or locates a
            // target item.
            int targetItemId = 0;
            if (targetItemId <= 0)
            {
                string rootFolder = null;

                // An empty folder string is treated like null. A non-empty one is created under
                // the list root if needed, and its server-relative URL is then used when adding a
                // plain list item.
                if (targetFolder != null)
                {
                    rootFolder = targetFolder;
                    if (string.IsNullOrEmpty(rootFolder))
                    {
                        rootFolder = null;
                    }
                    else
                    {
                        SPFolder folder = FolderUtility.EnsureFolder(list.RootFolder, rootFolder);
                        if (folder != null)
                        {
                            rootFolder = folder.ServerRelativeUrl;
                        }
                    }
                }

                // Documents are matched by file name in the target library's root folder. Plain
                // list items are always added as new items.
                if (list.BaseType == SPBaseType.DocumentLibrary)
                {
                    SPFile targetFile = null;

                    SPFile sourceFile = sourceItem.File;
                    string fileName = sourceItem[SPBuiltInFieldId.FileLeafRef].ToString();
                    SPFolder folder = list.RootFolder;
                    string fileUrl = SPUrlUtility.CombineUrl(folder.Url, fileName);
                    targetFile = web.GetFile(fileUrl);
                    if (!targetFile.Exists)
                    {
                        // An uncustomized page in a wiki page library gets a new wiki page created
                        // from the template instead of a copy of the source bytes.
                        if (list.BaseTemplate == SPListTemplateType.WebPageLibrary && sourceFile.CustomizedPageStatus == SPCustomizedPageStatus.Uncustomized)
                        {
                            if (s_log.IsDebugEnabled)
                            {
                                s_log.Debug(string.Format("Creating new wiki page {1} in folder {0}.", folder.ServerRelativeUrl, fileName));
                            }
                            targetFile = folder.Files.Add(SharePointUtility.ConcatServerRelativeUrl(web, fileUrl), SPTemplateFileType.WikiPage);
                        }
                        else
                        {
                            byte[] content = sourceFile.OpenBinary();
                            targetFile = folder.Files.Add(SharePointUtility.ConcatServerRelativeUrl(web, fileUrl), content);
                        }
                        targetItem = targetFile.Item;
                    }
                    else 
                    {
                        if (s_log.IsDebugEnabled)
                        {
                            s_log.Debug(string.Format("Target document {0} already exists.", targetFile.ServerRelativeUrl));
                        }

                        // With Overwrite, an existing document is reused. Its content is replaced
                        // only when the source file is customized, but its field values are still
                        // overwritten below.
                        if ((Options & CopyOptions.Overwrite) == CopyOptions.Overwrite)
                        {
                            if (sourceFile.CustomizedPageStatus == SPCustomizedPageStatus.Uncustomized)
                            {
                                if (s_log.IsDebugEnabled)
                                {
                                    s_log.Debug(string.Format("Do not override page {1} in folder {0}.", folder.ServerRelativeUrl, fileName));
                                }
                            }
                            else
                            {
                                byte[] content = sourceFile.OpenBinary();
                                targetFile.SaveBinary(content);
                            }
                            targetItem = targetFile.Item;
                        }
                        else
                        {
                            return false;
                        }

                    }
                }
                else
                {
                    if (s_log.IsInfoEnabled)
                    {
                        s_log.Info(string.Format("Creating new item in list '{0}', rootfolder: {1}.", list.Title, rootFolder));
                    }

                    if (rootFolder == null)
                    {
                        targetItem = list.Items.Add();
                    }
                    else
                    {
                        targetItem = list.Items.Add(rootFolder, SPFileSystemObjectType.File);
                    }
                }
            }
            else
            {
                targetItem = list.GetItemById(targetItemId);
            }

            // copy values
            ItemUtility.CopyValues(sourceItem, targetItem, SourceFieldPredicate, GetTargetFieldPredicate());

            // copy attachments, if any are present in the source item
            // and attachments are supported in the target list.
            if (list.BaseType != SPBaseType.DocumentLibrary
                && list.EnableAttachments
                && IncludeAttachments)
            {
                CopyAttachments(sourceItem, targetItem);
            }

            // Saved before the ID is read: a newly added item gets its ID only on Update, and the
            // lookup maps need that ID.
            targetItem.Update();

            if (lookupItemMapping != null)
            {
                lookupItemMapping.Add(sourceItem.ID, targetItem.ID);
            }

            if (lookupFieldMapping != null)
            {
                // Stored under the target item's ID so the second pass in CopyItems can fetch this
                // exact item again.
                FieldLookupMappings val = new FieldLookupMappings();
                // First the newly created item.
                val.ItemId = targetItem.ID;
                val.AddMappingsFromFields(lookupFieldMapping, sourceItem);
                lookupFieldValues.Add(targetItem.ID, val);
            }

            // Runs last, so check-in, publish and approval apply to the item with all its values
            // already saved.
            FinalizeItem(targetItem);

            return true;
        }

        /// <summary>
        /// Each step depends on both the list settings and the option flag. Check-in needs forced
        /// checkout or minor versions, and it is a minor check-in done only when the file is
        /// checked out. Publish needs minor versions, and approval needs moderation. A plain list
        /// item without a file skips the check-in and publish steps.
        /// </summary>
        private void FinalizeItem(SPListItem targetItem)
        {
            if (targetList.ForceCheckout || targetList.EnableMinorVersions)
            {
                if ((Options & CopyOptions.Checkin) == CopyOptions.Checkin)
                {
                    SPFile file = targetItem.File;
                    if (file != null && file.CheckOutType != SPFile.SPCheckOutType.None)
                    {
                        file.CheckIn(string.Empty, SPCheckinType.MinorCheckIn);
                    }
                }
            }

            if (targetList.EnableMinorVersions)
            {
                if ((Options & CopyOptions.Publish) == CopyOptions.Publish)
                {
                    SPFile file = targetItem.File;
                    if (file != null)
                    {
                        file.Publish(string.Empty);
                    }
                }
            }

            if (targetList.EnableModeration)
            {
                if ((Options & CopyOptions.Approve) == CopyOptions.Approve)
                {
                    targetItem.ModerationInformation.Status = SPModerationStatusType.Approved;
                    // The approval status is saved with SystemUpdate(false) so it does not add
                    // another version.
                    targetItem.SystemUpdate(false);
                }
            }

        }

        /// <summary>
        /// Pairs target self-lookups with source self-lookups by ID or, failing that, by equal
        /// title. The first source field that matches wins. Returns null when either list has none
        /// or nothing matches, for example when the source field "Parent" matches the target field
        /// "Parent" with a different ID.
        /// </summary>
        private IDictionary<Guid, Guid> GetFieldMappings()
        {
            List<SPField> sourceLookupFields = GetLookupFieldsToSelf(sourceList, sourcefieldPredicate);
            List<SPField> targetLookupFields = GetLookupFieldsToSelf(targetList, targetfieldPredicate);

            if (sourceLookupFields == null || targetLookupFields == null)
            {
                return null;
            }

            IDictionary<Guid, Guid> outmapping = null;

            foreach (SPField targetField in targetLookupFields)
            {
                SPField sourceMatch = sourceLookupFields.Find(f => f.Id == targetField.Id || string.Equals(f.Title, targetField.Title));
                if (sourceMatch != null)
                {
                    if (outmapping == null)
                    {
                        outmapping = new Dictionary<Guid, Guid>();
                    }

                    outmapping.Add(targetField.Id, sourceMatch.Id);
                }
            }

            return outmapping;
        }

        /// <summary>
        /// The returned delegate reads targetfieldPredicate and lookupFieldMapping each time it is
        /// called, so it reflects their state during the copy. A field passes only if the user
        /// predicate (when set) accepts it and it is not a deferred self-lookup.
        /// </summary>
        private Predicate<SPField> GetTargetFieldPredicate()
        {
            return new Predicate<SPField>(
                    delegate(SPField item)
                    {
                        if (targetfieldPredicate != null && ! targetfieldPredicate(item))
                        {
                            return false;
                        }
                        // Lookups to the list itself are set after all items have been copied.
                        if (lookupFieldMapping != null && lookupFieldMapping.ContainsKey(item.Id))
                        {
                            return false;
                        }

                        return true;
                    }
                );
        }

        private static bool HasAttachment(SPListItem item, string name, bool ignoreExtension)
        {
            bool exists = false;
            if (item.Attachments != null)
            {
                exists = HasAttachment(item.Attachments, name, ignoreExtension);
            }
            return exists;
        }

        /// <summary>
        /// Compares names case-insensitively with the current culture and checks every entry before
        /// returning. With ignoreExtension, "report.txt" also matches "report.pdf".
        /// </summary>
        private static bool HasAttachment(SPAttachmentCollection attachments, string name, bool ignoreExtension)
        {
            bool found = false;
            string attname = name;
            for (int i = (attachments.Count - 1); i >= 0; i--)
            {
                string aname = attachments[i];
                if (aname.Equals(attname, StringComparison.CurrentCultureIgnoreCase))
                {
                    found = true;
                }
                else if (ignoreExtension)
                {
                    if (Path.GetFileNameWithoutExtension(aname).Equals(Path.GetFileNameWithoutExtension(attname), StringComparison.CurrentCultureIgnoreCase))
                    {
                        found = true;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// An attachment that fails to read or add is logged at debug level and skipped. A failure
        /// outside the per-attachment loop is logged and rethrown as ApplicationException, which
        /// CopyItems wraps again.
        /// </summary>
        private static void CopyAttachments(SPListItem sourceItem, SPListItem targetItem)
        {
            SPWeb web = sourceItem.ParentList.ParentWeb;

            try
            {
                SPAttachmentCollection sourceAttch = sourceItem.Attachments;
                SPAttachmentCollection targetAttch = targetItem.Attachments;

                foreach (string name in sourceAttch)
                {
                    SPFile file = null;
                    try
                    {
                        file = web.GetFile(sourceAttch.UrlPrefix + name);
                        byte[] content = file.OpenBinary();

                        // An existing target attachment with the same name is removed first, so
                        // the add replaces it on overwrite rather than colliding with it.
                        if (HasAttachment(targetAttch, name, false))
                        {
                            targetAttch.Delete(name);
                        }

                        targetItem.Attachments.Add(name, content);
                    }
                    catch (Exception)
                    {
                        if (s_log.IsDebugEnabled)
                            s_log.Debug(string.Format("Error coping attachment '{0}'", name));
                    }
                }
            }
            catch (Exception ex)
            {
                if (s_log.IsErrorEnabled)
                {
                    s_log.Error(string.Format("Error copying attachments."), ex);
                }
                throw new ApplicationException(string.Format("Error copying attachments."), ex);
            }
        }

        /// <summary>
        /// Search for all lookup fields that target this list.
        /// </summary>
        private static List<SPField> GetLookupFieldsToSelf(SPList list, Predicate<SPField> fieldPredicate)
        {
            List<SPField> lookupfields = null;

            try
            {
                foreach (SPField field in list.Fields)
                {
                    if (fieldPredicate == null || (fieldPredicate(field)))
                    {
                        if (field.Type == SPFieldType.Lookup)
                        {
                            if (SharePointUtility.GetLookupListId((SPFieldLookup)field) == list.ID)
                            {
                                if (lookupfields == null)
                                {
                                    lookupfields = new List<SPField>();
                                }
                                lookupfields.Add(field);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return lookupfields;
        }
    }
}
