/*
 * Provisioning actions that pick an SPFolder from the setup context, or create or change one, and
 * then run nested actions against it. ListFolder, Folders and WebFolder only choose a starting
 * folder, either a list's root folder or the web's root folder. Folder and ExistingFolder move
 * into a named subfolder of the folder already in the context, and Folder creates that subfolder
 * when it is absent. FolderProperties and FolderProperty write string entries into the folder's
 * property bag and call Update only when a value actually differs.
 */
using System;
using System.Collections.Generic;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Requires a list in the context. The list's root folder becomes the object that the child
    /// actions run against.
    /// </summary>
    [SetupAction("ListFolder")]
    public sealed class ListFolderSetupAction : CompositeSetupAction
    {
        public ListFolderSetupAction()
        { }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();
            AssertContextObject(ctx, list, "List");
            return ExecuteSubactionsForObject(ctx, list.RootFolder);
        }
    }

    /// <summary>
    /// A missing list is not checked here as it is in ListFolder. When there is no list, the child
    /// actions run against the web's root folder.
    /// </summary>
    [SetupAction("Folders")]
    public sealed class FoldersSetupAction : CompositeSetupAction
    {
        public FoldersSetupAction()
        { }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();
            SPFolder folder = null;
            if (list != null)
            {
                folder = list.RootFolder;
            }
            else
            {
                folder = ctx.Web.RootFolder;
            }

            return ExecuteSubactionsForObject(ctx, folder);

        }
    }

    /// <summary>
    /// Starts from the current web's root folder whether or not a list is in the context.
    /// </summary>
    [SetupAction("WebFolder")]
    public sealed class WebRootFolderSetupAction : CompositeSetupAction
    {
        public WebRootFolderSetupAction()
        { }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPWeb web = ctx.Web;
            return ExecuteSubactionsForObject(ctx, web.RootFolder);

        }
    }

    /// <summary>
    /// Ensures that a subfolder named by Name exists under the folder in the context. It can
    /// optionally set the subfolder's Title and content type, and then runs the child actions on
    /// it.
    /// </summary>
    [SetupAction("Folder")]
    public sealed class FolderSetupAction : CompositeSetupAction
    {
        public FolderSetupAction()
            : base("Folder")
        { }

        /// <summary>
        /// Evaluated with ctx.Eval. The result is used both to look up the existing subfolder and
        /// as the name of a created one.
        /// </summary>
        public SetupProperty Name { get; set; }

        /// <summary>
        /// Title and ContentType are optional. When both are null, the folder's list item is never
        /// read or updated.
        /// </summary>
        public SetupProperty Title { get; set; }

        public SetupProperty ContentType { get; set; }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPFolder parentfolder = ctx.GetSubobject<SPFolder>();
            AssertContextObject(ctx, parentfolder, "Folder");

            string name = ctx.Eval(Name);

            bool changed = false;

            SPFolder folder;

            // Looking up a missing subfolder by name can throw. Both the exception and a lookup
            // result that is null or does not exist lead to CreateFolder.
            try
            {
                folder = parentfolder.SubFolders[name];
                if (folder == null || !folder.Exists)
                {
                    folder = CreateFolder(ctx, parentfolder, name);
                    changed = true;
                }
            }
            catch (Exception)
            {
                folder = CreateFolder(ctx, parentfolder, name);
                changed = true;
            }

            if (folder != null)
            {
                // For a list folder that CreateFolder just made, the values were already applied
                // to its item, so this pass normally finds nothing to change. For an existing
                // folder, this is where Title and content type get corrected.
                changed |= ConfigureFolder(ctx, folder);

                return ExecuteSubactionsForObject(ctx, folder);
            }
            else
            {
                // Reached only when no folder was found or created; the child actions are then
                // skipped.
                return SetupActionResult.Create(changed);
            }
        }

        private SPFolder CreateFolder(SetupContext ctx, SPFolder parentfolder, string name)
        {
            SPFolder folder = null;

            SPList sharepointlist = SharePointUtility.GetListForFolder(parentfolder);
            // Inside a list, the folder is added as a list item of type Folder under the parent's
            // server-relative URL. Title and content type are set on the item before its first
            // Update, so the folder is saved with them in one step.
            if (sharepointlist != null)
            {
                SPListItem item = sharepointlist.AddItem(parentfolder.ServerRelativeUrl, SPFileSystemObjectType.Folder, name);
                ConfigureFolder(ctx, item);
                item.Update();
                folder = item.Folder;
                ctx.Log.Info(String.Format("Created folder {0} in list", folder.ServerRelativeUrl));
            }
            else
            {
                // Outside a list, a plain subfolder is added and no item fields are set.
                folder = parentfolder.SubFolders.Add(name);
                ctx.Log.Info(String.Format("Created folder {0} ", folder.ServerRelativeUrl));

            }
            return folder;
        }

        /// <summary>
        /// Applies Title and ContentType through the folder's list item and calls item.Update only
        /// when the item overload reports a change. A folder without an item is left unchanged and
        /// reports no change.
        /// </summary>
        private bool ConfigureFolder(SetupContext ctx, SPFolder folder)
        {
            bool changed = false;

            if (Title != null || ContentType != null)
            {
                SPListItem item = folder.Item;
                if (item != null)
                {
                    if (ConfigureFolder(ctx, item))
                    {
                        item.Update();

                        changed = true;
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Assigns fields on the item without saving it, leaving the Update to the caller. Returns
        /// true if any field was assigned.
        /// </summary>
        private bool ConfigureFolder(SetupContext ctx, SPListItem item)
        {
            bool changed = false;
            if (Title != null)
            {
                string newTitle = ctx.Eval(Title);

                // Assigns only when the evaluated title differs, so rerunning with the same Title
                // reports no change.
                if (item.Title != newTitle)
                {
                    item[SPBuiltInFieldId.Title] = newTitle;
                    changed = true;
                }
            }

            if (ContentType != null)
            {
                SPContentTypeId contentTypeId = GetContentTypeId(ctx);

                // newcontenttype is the list's content type for the resolved id, looked up through
                // ContentTypeUtility.
                SPContentType newcontenttype = ContentTypeUtility.GetContentTypeFromList(item.ParentList, contentTypeId);

                bool updatect = false;

                SPContentType oldcontenttype = item.ContentType;

                // The content type is switched only when the item's current type is not a child of
                // the wanted id. An item whose ContentType is null is left unchanged, so updatect
                // stays false in that case.
                if (oldcontenttype != null)
                {
                    updatect = !oldcontenttype.Id.IsChildOf(contentTypeId);
                }

                if (updatect)
                {
                    item[SPBuiltInFieldId.ContentTypeId] = newcontenttype.Id;
                    changed = true;
                }
            }

            return changed;

        }

        /// <summary>
        /// Resolves the evaluated ContentType name to an id within the current web.
        /// </summary>
        private SPContentTypeId GetContentTypeId(SetupContext ctx)
        {
            string contentTypeName = ctx.Eval(ContentType);
            return ContentTypeUtility.GetContentTypeId(ctx.Web, contentTypeName);
        }
    }

    /// <summary>
    /// Works like Folder but never creates a folder. When the named subfolder is missing, it
    /// returns Ignored and its child actions do not run.
    /// </summary>
    [SetupAction("ExistingFolder")]
    public sealed class ExistingFolderSetupAction : CompositeSetupAction
    {
        public ExistingFolderSetupAction()
            : base("ExistingFolder")
        { }

        public SetupProperty Name { get; set; }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPFolder currentFolder = ctx.GetSubobject<SPFolder>();
            AssertContextObject(ctx, currentFolder, "Folder");

            string name = ctx.Eval(Name);

            SPFolder folder = null;

            try
            {
                // If the folder doesn't exist, an exception will be thrown if you try to retreive the folder directly
                folder = currentFolder.SubFolders[name];
                
                // Also perform this check just to be sure
                if (!folder.Exists)
                {
                    folder = null;
                }
            }
            catch (Exception)
            {
            }

            // folder is null both when the lookup threw, which includes a null result failing the
            // Exists check, and when it returned a folder that does not exist.
            if (folder != null)
            {
                return ExecuteSubactionsForObject(ctx, folder);
            }
            else
            {
                return SetupActionResult.Create(SetupResultLevel.Ignored);
            }
        }
    }

    /// <summary>
    /// Writes folder property bag entries in one of two ways. It uses dynamic properties gathered
    /// through IDynamicProperties, or runs nested actions in a child context whose folder save is
    /// deferred to this action.
    /// </summary>
    [SetupAction("FolderProperties")]
    public class FolderPropertiesSetupAction : CompositeSetupAction, IDynamicProperties
    {
        public FolderPropertiesSetupAction()
        { }

        /// <summary>
        /// Filled by IDynamicProperties.SetValue; a repeated key overwrites the earlier value.
        /// </summary>
        private Dictionary<string, object> properties = new Dictionary<string, object>();

        /// <summary>
        /// Child actions are required only when no dynamic properties were supplied.
        /// </summary>
        protected override bool RequiresActions
        {
            get { return properties.Count == 0; }
        }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPFolder folder = ctx.GetSubobject<SPFolder>();
            AssertContextObject(ctx, folder);

            if (IsEmpty)
            {
                return ExecuteProperties(ctx, folder);
            }
            else
            {
                return ExecuteSubactionsWithUpdate(ctx, folder);
            }
        }

        /// <summary>
        /// Each dictionary value is turned into a string with CommonUtility.GetValue before being
        /// compared with the bag. A key is written when it is missing, or when Object.Equals
        /// reports a different value. A stored int 5 therefore differs from the string "5" and is
        /// replaced. folder.Update runs once at the end, only if something was written.
        /// </summary>
        private SetupActionResult ExecuteProperties(SetupContext ctx, SPFolder folder)
        {
            IDictionary<string, object> props = properties;
            if (props == null) return SetupActionResult.Create(SetupResultLevel.Ignored);

            System.Collections.Hashtable propValues = folder.Properties;
            bool hasChanges = false;

            foreach (KeyValuePair<string, object> kvp in props)
            {
                string keyValue = Utilities.CommonUtility.GetValue<String>(ctx, kvp.Value);
                if (propValues.ContainsKey(kvp.Key))
                {
                    object val = propValues[kvp.Key];
                    if (!Object.Equals(val, keyValue))
                    {
                        propValues[kvp.Key] = keyValue;
                        hasChanges = true;
                    }
                }
                else
                {
                    propValues[kvp.Key] = keyValue;
                    hasChanges = true;
                }
            }
            if (hasChanges)
            {
                folder.Update();
            }
            return SetupActionResult.Create(hasChanges);

        }

        /// <summary>
        /// Runs the child actions in a new context that holds the folder, with UpdateByParent
        /// starting at false. If any child sets it to true, the folder is saved here once, after
        /// all children have run.
        /// </summary>
        private SetupActionResult ExecuteSubactionsWithUpdate(SetupContext ctx, SPFolder folder)
        {
            SetupContext fldctx = new SetupContext(ctx, null, folder);

            fldctx.UpdateByParent = false;

            SetupActionResult res = ExecuteSubactions(fldctx);

            if (fldctx.UpdateByParent.Value)
            {
                folder.Update();
            }

            return res;
        }

        #region IDynamicProperties Members
        void IDynamicProperties.SetValue(string key, object val)
        {
            properties[key] = val;
        }
        #endregion


    }

    /// <summary>
    /// Writes one key/value pair into the property bag of the folder in the context, evaluating
    /// both parts from SetupProperty values.
    /// </summary>
    [SetupAction("FolderProperty")]
    public class FolderPropertySetupAction : SetupAction
    {
        public FolderPropertySetupAction()
        { }

        [System.ComponentModel.Browsable(true)]
        public SetupProperty Key { get; set; }

        [System.ComponentModel.Browsable(true)]
        public SetupProperty Value { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPFolder folder = ctx.GetSubobject<SPFolder>();
            AssertContextObject(ctx, folder);

            System.Collections.Hashtable propValues = folder.Properties;

            bool hasChanges = false;

            string keyValue = ctx.Eval(Key);
            string valueValue = ctx.Eval(Value);

            // A missing key is added. An existing key is overwritten only when Object.Equals
            // reports a different value, and folder.Update is called only in those two cases.
            if (propValues.ContainsKey(keyValue))
            {
                object val = propValues[keyValue];
                if (!Object.Equals(val, valueValue))
                {
                    propValues[keyValue] = valueValue;
                    hasChanges = true;
                }
            }
            else
            {
                propValues[keyValue] = valueValue;
                hasChanges = true;
            }
            if (hasChanges)
            {
                folder.Update();
            }

            return SetupActionResult.Create(hasChanges);

        }

    }
}
