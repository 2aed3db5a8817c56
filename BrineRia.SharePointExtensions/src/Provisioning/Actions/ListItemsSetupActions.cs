/*
 * Actions that pick a list item and hand it to CompositeItemSetupAction through FindItemOrCreate.
 * The item can be the one behind the context file or folder, one found or created by title, or an
 * existing one given by id or URL. ListItems only groups child actions. A null return from
 * FindItemOrCreate means locating the item changed nothing, while the title-based action reports a
 * change when it adds a new item.
 */
using System;
using System.Linq;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Conditions;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    #region Items Actions

    /// <summary>
    /// Setup action that holds any generic items actions.
    /// </summary>
    [SetupAction("ListItems")]
    public sealed class ItemsSetupAction : CompositeSetupAction
    {

        public ItemsSetupAction()
            : base()
        {
        }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            return ExecuteSubactions(ctx);
        }
    }

    /// <summary>
    /// Setup action for the item of the current file.
    /// </summary>
    [SetupAction("FileItem")]
    public sealed class FileItemSetupAction : CompositeItemSetupAction
    {
        public FileItemSetupAction() : base()
        {
        }

        protected override SetupActionResult FindItemOrCreate(SetupContext ctx, out SPListItem item)
        {
            SPFile file = ctx.GetSubobject<SPFile>();
            AssertContextObject(ctx, file);

            item = file.Item;

            return null; // no changes yet!
        }
    }

    [SetupAction("FolderItem")]
    public sealed class FolderItemSetupAction : CompositeItemSetupAction
    {
        public FolderItemSetupAction()
            : base("FolderItem")
        {
        }

        protected override SetupActionResult FindItemOrCreate(SetupContext ctx, out SPListItem item)
        {
            SPFolder folder = ctx.GetSubobject<SPFolder>();
            AssertContextObject(ctx, folder);

            item = folder.Item;

            return null; // no changes yet!
        }
    }

    [SetupAction("ListItem")]
    public sealed class GeneralItemSetupAction : CompositeItemSetupAction
    {
        public GeneralItemSetupAction()
            : base("ListItem")
        {
        }

        public SetupProperty Title { get; set; }

        protected override SetupActionResult FindItemOrCreate(SetupContext ctx, out SPListItem item)
        {
            SPList list = ctx.GetSubobject<SPList>();
            // Without a Title, every run adds a new item, since nothing identifies an existing
            // one.
            if (Title == null)
            {
                item = list.Items.Add();
                return SetupActionResult.Create(true);
            }

            item = null;

            string title = ctx.Eval(Title);

            // An empty title leaves item null and reports NoChange.
            if (String.IsNullOrEmpty(title)) return SetupActionResult.NoChange;

            SPQuery q = new SPQuery();
            CamlQuery qry = CamlQuery.NewQuery(list);
            var nested = qry.Ors();

            if (!String.IsNullOrEmpty(title))
            {
                nested.Add(qry.Eq("Title", title));
            }

            qry.Where(nested);


            q.Query = qry.Xml;
            // Two rows are enough to tell a unique match from a duplicate; the Recursive scope
            // also searches items inside folders.
            q.RowLimit = 2;
            q.ViewAttributes = "Scope='Recursive'";

            SPListItemCollection items = list.GetItems(q);

            // With duplicates, item stays null and NoChange is reported rather than picking one of
            // them.
            if (items.Count > 1)
            {
                ctx.Log.Info(String.Format("More than 1 item with title {0} found", title));
                return SetupActionResult.NoChange;
            }

            if (items.Count == 1)
            {
                item = items[0];
            }

            // No match: a new item is added with the title set, and Success is reported.
            if (item == null)
            {
                item = list.Items.Add();
                item[SPBuiltInFieldId.Title] = title;
                ctx.Log.Info(String.Format("Created new item with title {0}", title));
                return SetupActionResult.Success;
            }
            else
            {
                return SetupActionResult.NoChange;
            }

        }
    }

    /// <summary>
    /// Setup action for an existing item of the current list.
    /// </summary>
    [SetupAction("ExistingItem")]
    public sealed class ExistingItemSetupAction : CompositeItemSetupAction
    {
        public ExistingItemSetupAction()
            : base("ExistingItem")
        {
        }

        public SetupProperty ItemId { get; set; }
        public SetupProperty Url { get; set; } // hack


        /// <summary>
        /// Tries ItemId first and Url only when no item was found. An ItemId of 0 gives a warning
        /// and a failing GetItemById gives an error, and in both cases Url is not tried.
        /// </summary>
        protected override SetupActionResult FindItemOrCreate(SetupContext ctx, out SPListItem item)
        {
            SPList list = ctx.GetSubobject<SPList>();

            item = null;

            if (ItemId != null)
            {
                int itemId = ctx.Eval<int>(ItemId);
                if (itemId == 0)
                {
                    return SetupActionResult.CreateWarning("No item id for {1} in list {0} evaluated.",
                                                           list.Title, ItemId);
                }

                try
                {
                    item = list.GetItemById(itemId);
                }
                catch (Exception)
                {
                    return SetupActionResult.CreateError("Cant find item {1} in list {0}.", list.Title, itemId);
                }
            }

            // hack
            if (item == null && Url != null)
            {
                string url = ctx.Eval(Url);
                if (!String.IsNullOrEmpty(url))
                {
                    // Url is relative to the list: with a list at /sites/a/Docs and Url
                    // Sub/file.txt, the lookup uses /sites/a/Docs/Sub/file.txt, and the item of
                    // the folder or file found there is used.
                    url = SPUrlUtility.CombineUrl(SharePointUtility.GetServerRelativeUrl(list), url);

                    object fileOrFolder = list.ParentWeb.GetFileOrFolderObject(url);
                    if (fileOrFolder is SPFolder)
                    {
                        item = ((SPFolder)fileOrFolder).Item;
                    }
                    else if (fileOrFolder is SPFile)
                    {
                        item = ((SPFile)fileOrFolder).Item;
                    }
                }
                else
                {
                    ctx.Log.Info("Empty Item Url");
                }
            }

            return null; // no changes yet!
        }

    }

    #endregion
}
