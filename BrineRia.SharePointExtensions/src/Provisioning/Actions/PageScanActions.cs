/*
 * Runs the sub-actions of a composite setup action once for each ASPX page chosen from a site or a
 * list. The base class resolves a list from the context or from a subclass default, then asks the
 * subclass for files through GetFiles. For each file it builds a child setup context holding that
 * file, executes the sub-actions in it and merges their results. The subclasses choose pages
 * differently: files in the web's root folder, ASPX documents found by query in a document
 * library, view pages in a list's folder, or publishing pages filtered by page layout.
 */
namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Text;
    using System.Xml;
    using Microsoft.SharePoint;
    using BrineRia.SharePointExtensions.Provisioning.Engine;

    /// <summary>
    /// Base class for setup actions that run sub-actions for pages 
    /// </summary>
    public abstract class BaseCompositePagesSetupAction : CompositeSetupAction
    {
        /// <summary>
        /// Creates instance of the BaseCompositePagesSetupAction class.
        /// </summary>
        internal BaseCompositePagesSetupAction()
            : base()
        {
        }

        /// <summary>
        /// Creates instance of the BaseCompositePagesSetupAction class.
        /// </summary>
        /// <param name="name">Name of action - used for debugging purposes.</param>
        protected BaseCompositePagesSetupAction(string name)
            : base(name)
        {
        }



        #region Action Parameters

        [Browsable(true)]
        public bool Paged { get; set; }

        [Browsable(true)]
        public uint RowLimit { get; set; }

        #endregion

        #region CompositeSetupAction implementation

        /// <summary>
        /// Gets the pages and executes sub-actions for each page
        /// </summary>
        /// <param name="ctx">Setup context</param>
        /// <returns>Result of running action</returns>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            // A list must come from the context or from GetDefaultList before any files are
            // fetched, even for subclasses whose GetFiles ignores it, such as RootPages.
            SPList list = ctx.GetSubobject<SPList>();
            if (list == null)
            {
                list = GetDefaultList(ctx);
                if (list == null)
                {
                    throw new SetupException(string.Format("Queries in action {0} requires list context", ActionName));
                }
            }

            // When IsRequired returns false, the whole scan is skipped with an Ignored result and
            // GetFiles is never called.
            if (!IsRequired(ctx, list))
            {
                return SetupActionResult.Ignored;
            }

            SetupActionResult result = null;
            IEnumerable<SPFile> pages = null;
            try
            {
                // Any exception from the subclass query is logged and returned as an error result,
                // so no sub-action runs for any page.
                pages = GetFiles(ctx);
            }
            catch (Exception ex)
            {
                ctx.Log.Error(string.Format("Failed to get pages in action {0}", ActionName), ex);
                return SetupActionResult.CreateError(ex.Message);
            }

            // Null from GetFiles means the subclass declined the list, for example because it is
            // not a document library, and the result stays null.
            if (pages != null)
            {
                int count;
                try
                {

                    count = 0;


                    // Results are merged with Combine starting from null, so an empty file set
                    // returns null. An exception during enumeration ends the loop and is merged in
                    // as an error, which keeps the results already gathered for earlier files.
                    foreach (SPFile file in pages)
                    {
                        count++;
                        result = SetupActionResult.Combine(result, RunForFile(ctx, file));
                    }
                }
                catch (System.Exception ex)
                {
                    result = SetupActionResult.Combine(result, SetupActionResult.CreateError(ex.Message));
                }
            }else{
                ctx.Log.Info(string.Format("No Pages in {0} found", ActionName));
            }
            return result;
        }

        /// <summary>
        /// In case no list as setup object, you could override this method and
        /// return a default list if any.
        /// </summary>
        /// <param name="ctx">Setup context.</param>
        /// <returns>Any list or null</returns>
        /// <remarks>This method is called ONLY if list is null</remarks>
        protected virtual SPList GetDefaultList(SetupContext ctx)
        {
            // Only consulted when the context holds no list. Subclasses override it to point at a
            // well-known library.
            return null;
        }

        /// <summary>
        /// Determines if a list is required.
        /// </summary>
        /// <param name="ctx">Setup context.</param>
        /// <param name="list">List to scan (if any).</param>
        /// <returns>True if list must be validated</returns>
        protected virtual bool IsRequired(SetupContext ctx, SPList list)
        {
            return true;
        }

        /// <summary>
        /// Determines if the page file should be included.
        /// </summary>
        /// <remarks>
        /// Override this method to decide on-the-fly whether to include a file.
        /// </remarks>
        /// <param name="ctx">Setup context.</param>
        /// <param name="file">A file.</param>
        /// <returns>True if file must be validated</returns>
        protected virtual bool IncludeFile(SetupContext ctx, SPFile file)
        {
            return true;
        }

        /// <summary>
        /// Gets the files to scan.
        /// </summary>
        /// <param name="ctx">Setup context.</param>
        /// <returns>A bunch of files</returns>
        protected abstract IEnumerable<SPFile> GetFiles(SetupContext ctx);

        #endregion

        /// <summary>
        /// Execute subactions vs one file
        /// </summary>
        /// <param name="ctx">Setup context</param>
        /// <param name="page">File to process</param>
        /// <returns>Result of running actions</returns>
        private SetupActionResult RunForFile(SetupContext ctx, SPFile page)
        {
            if (ctx.Log.IsInfoEnabled)
            {
                ctx.Log.Info(String.Format("Run for page '{0}' ... ", page.Url));
            }


            SetupActionResult result = null;
            Guid uniqueId = page.UniqueId;
            string fileName = page.Name;
            SetupContext listItemCtx = null;
            try
            {
                // The child context carries the page as its subobject, so every sub-action sees
                // this file rather than the outer list.
                listItemCtx = new SetupContext(ctx, null, page);
                result = ExecuteSubactions(listItemCtx);
            }
            //HACK: the SharePoint 2007 object model doesn't seem to like to expose deleted objects anywhere, and if
            //they get deleted while we're enumerating them, an exception will be raised.
            catch (ObjectDeletedScanException) { }

            // Stays null when the file was deleted during the scan and ObjectDeletedScanException
            // was swallowed, so Combine receives nothing from that page.
            return result;
        }


    }

    [SetupAction("RootPages")]
    public sealed class RootPagesSetupAction : BaseCompositePagesSetupAction
    {
        public RootPagesSetupAction()
            : base("RootPages")
        {
        }

        #region Parameters

        [Browsable(true)]
        public bool IgnoreWelcome { get; set; }

        #endregion

        /// <summary>
        /// Takes the files directly in the web's root folder, not its subfolders, and keeps those
        /// ending in .aspx.
        /// </summary>
        protected override IEnumerable<SPFile> GetFiles(SetupContext ctx)
        {
            SPWeb web = ctx.Web;
            SPFolder root = web.RootFolder;
            // When the root folder reports no welcome page, default.aspx is used instead. For
            // example, with IgnoreWelcome set, a root file named Default.aspx is skipped because
            // the name comparison ignores case.
            string welcomeName = root.WelcomePage;
            if (string.IsNullOrEmpty(welcomeName))
            {
                welcomeName = "default.aspx";
            }

            List<SPFile> result = new List<SPFile>();

            foreach (SPFile file in root.Files)
            {
                // The welcome check runs first, so a skipped welcome page is never added even
                // though it ends in .aspx.
                if (IgnoreWelcome && file.Name.Equals(welcomeName, StringComparison.OrdinalIgnoreCase))
                {
                    ctx.Log.Debug("Ignoring welcome page");
                }
                else if (file.Name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(file);
                }
            }

            return result;
        }
    }

    public abstract class BaseListPagesSetupAction : BaseCompositePagesSetupAction
    {
        /// <summary>
        /// When false, items whose content type derives from the built-in link-to-document type are
        /// left out of the page list.
        /// </summary>
        private bool includeDoclinks;

        protected BaseListPagesSetupAction(string name)
            : base(name)
        {
        }

        #region parameters

        [Browsable(true)]
        public bool IncludeDocLinks
        {
            get { return this.includeDoclinks; }
            set { this.includeDoclinks = value; }
        }

        #endregion

        #region CompositeSetupAction implementation



        protected override IEnumerable<SPFile> GetFiles(SetupContext ctx)
        {
            SPWeb web = ctx.Web;
            // Same fallback order as the base class: the context list first, then the subclass
            // default.
            SPList list = ctx.GetSubobject<SPList>() ?? GetDefaultList(ctx);
            if (list == null)
            {
                throw new SetupException("ListPages needs list context");
            }

            // Lists that are not document libraries yield null, which the base class logs as no
            // pages found.
            if (list.BaseType != SPBaseType.DocumentLibrary)
            {
                ctx.Log.Info("Pages only test document libraries");
                return null;
            }

            /*
             * The reason we read using SharePoint in stead of reading
             * straight from the file system, is that this approach 
             * allows us to apply security trimming
             */

            List<SPFile> links = new List<SPFile>();

            SPQuery query = new SPQuery();
            // Recursive scope makes the query reach files in subfolders, and the row limit of
            // 99999 caps the items returned by this single GetItems call.
            query.ViewAttributes = String.Format("Scope='{0}'", "Recursive");
            query.RowLimit = 99999;
            query.MeetingInstanceId = -2;
            StringBuilder queryBuilder = new StringBuilder();
            queryBuilder.Append("<Where>");
            // Filters on the DocIcon column equal to aspx, so the library does the filtering
            // before any item is loaded here.
            queryBuilder.Append("<Eq><FieldRef Name='DocIcon'/><Value Type='Text'>aspx</Value></Eq>");
            queryBuilder.Append("</Where>");
            query.Query = queryBuilder.ToString();
            // Restricts the returned columns to what the loop reads: the content type for the link
            // check, and the file references for item.File.
            query.ViewFields = "<FieldRef Name='DocIcon'/>" +
                "<FieldRef Name='FSObjType'/>" +
                "<FieldRef Name='FileRef'/>" +
                "<FieldRef Name='FileLeafRef'/>" +
                "<FieldRef Name='UniqueId'/>" +
                "<FieldRef Name='ContentType'/>" +
                "<FieldRef Name='ContentTypeId'/>";
                
            SPListItemCollection items = list.GetItems(query);
            foreach (SPListItem item in items)
            {
                try
                {
                    // IsChildOf also matches the link-to-document type itself, so plain links and
                    // their derived types are both skipped unless IncludeDocLinks is set.
                    if (!IncludeDocLinks && item.ContentType != null)
                    {
                        if (item.ContentType.Id
                            .IsChildOf(SPBuiltInContentTypeId.LinkToDocument))
                        {
                            continue;
                        }
                    }
                    SPFile file = item.File;
                    // The name is checked again on the file itself, and only files ending in .aspx
                    // are collected.
                    if (file != null && file.Name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
                    {
                        links.Add(file);
                    }
                }
                catch(Exception ex)
                {
                    // A failure on one item is logged and the loop moves on, so one bad item does
                    // not drop the other pages.
                    ctx.Log.Error("Failed to get list pages", ex);
                }
            }
            return links;
        }
        #endregion
    }

    [SetupAction("ListPages")]
    public sealed class ListPagesSetupAction : BaseListPagesSetupAction
    {
        public ListPagesSetupAction()
            : base("ListPages")
        {

        }
    }

    [SetupAction("SitePages")]
    public sealed class SitePagesSetupAction : BaseListPagesSetupAction
    {
        public SitePagesSetupAction()
            : base("SitePages")
        {

        }
        

        /// <summary>
        /// Makes the site pages library of the current web the list to scan when the context
        /// supplies none.
        /// </summary>
        protected override SPList GetDefaultList(SetupContext ctx)
        {
            return ListUtility.GetSitePagesLibrary(ctx.Web);
        }
    }

    [SetupAction("ViewPages")]
    public sealed class ViewPagesSetupAction : BaseCompositePagesSetupAction
    {
        public ViewPagesSetupAction()
            : base("ViewPages")
        {
        }

        #region CompositeSetupAction implementation

        protected override IEnumerable<SPFile> GetFiles(SetupContext ctx)
        {
            SPWeb web = ctx.Web;
            // Unlike the list page scanners, this subclass does not fall back to GetDefaultList,
            // so the list has to come from the context.
            SPList list = ctx.GetSubobject<SPList>();
            if (list == null)
            {
                throw new SetupException("ViewPages needs list context");
            }

            SPFolder root;

            // For document libraries the view pages are looked up in the Forms subfolder of the
            // root folder. Other list types are scanned in their root folder.
            if (list.BaseType == SPBaseType.DocumentLibrary)
            {
                // Document libraries store their views in a subfolder of the
                // root folder named "Forms"; no other type of lists have
                // views in ASPX-files, AFAICT
                root = list.RootFolder.SubFolders["Forms"];
            }
            else
            {
                root = list.RootFolder;
            }

            List<SPFile> views = new List<SPFile>();

            // Only files directly in the chosen folder are taken, and a per-file failure is logged
            // as a warning without stopping the scan.
            foreach (SPFile file in root.Files)
            {
                try
                {
                    if (file.Name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
                    {
                        views.Add(file);
                    }
                }
                catch (Exception ex)
                {
                    ctx.Log.Warn(string.Format("Failed to add file", new object[] { }), ex);
                }
            }

            return views;
        }

        #endregion


    }

    [SetupAction("PublishingPages")]
    public sealed class PublishingPagesSetupAction : BaseCompositePagesSetupAction
    {
        private SetupProperty pageLayouts;

        public PublishingPagesSetupAction()
            : base("PublishingPages")
        {
        }

        #region parameters

        [Browsable(true)]
        public SetupProperty PageLayouts
        {
            get { return this.pageLayouts; }
            set { this.pageLayouts = value; }
        }

        #endregion

        #region CompositeSetupAction implementation




        protected override IEnumerable<SPFile> GetFiles(SetupContext ctx)
        {
            SPWeb web = ctx.Web;
            SPList list = ctx.GetSubobject<SPList>();
            // Without a list in the context, the web's publishing Pages library is used, and a web
            // without one yields null, so nothing runs.
            if (list == null)
            {
                list = BrineRia.SharePointExtensions.Provisioning.Utilities.PublishingUtility.GetPagesList(ctx.Web);
                if (list == null)
                {
                    ctx.Log.Info("No Publishing Pages library");
                    return null;
                }
            }
            else
            {
                // A list from the context must be a document library and also be recognised as the
                // Pages library by PublishingUtility. Otherwise null is returned and the base
                // class logs that no pages were found.
                if (list.BaseType != SPBaseType.DocumentLibrary)
                {
                    ctx.Log.Info("PublishingPages only test document libraries");
                    return null;
                }

                if (!global::BrineRia.SharePointExtensions.Provisioning.Utilities.PublishingUtility.IsPagesList(list))
                {
                    ctx.Log.Info("Library is not the Pages libraries");
                    return null;
                }
            }
            List<SPFile> views = new List<SPFile>();

            SPQuery query = new SPQuery();
            // Recursive scope reaches pages in subfolders, and one GetItems call returns at most
            // 99999 items.
            query.ViewAttributes = String.Format("Scope='{0}'", "Recursive");
            query.RowLimit = 99999;
            query.MeetingInstanceId = -2;


            CamlQuery root = new CamlQuery(list);
            CamlQuery.CamlExpression condition;
            // The base condition keeps items whose FSObjType is not 1, which excludes folders, and
            // whose File_x0020_Type equals aspx.
            CamlQuery.CamlExpression layoutRef =
                root.And(
                    root.Neq("FSObjType", 1),
                    root.Eq(root.FieldRef("File_x0020_Type", "Text"), "aspx"));
            // When PageLayouts is set, the base condition is ANDed with an OR group that holds one
            // ContentTypeId equality per layout name that resolves. For example, two resolvable
            // layout names give two Eq terms inside the Or.
            if (PageLayouts != null)
            {
                CamlQuery.ICamlNestedExpression ors = root.Ors();
                IList<string> values = SetupProperty.GetValueAsStringCollection(PageLayouts, ctx);
                if (values != null)
                {
                    List<global::BrineRia.SharePointExtensions.Provisioning.Utilities.PublishingUtility.PageLayout> layouts
                        = global::BrineRia.SharePointExtensions.Provisioning.Utilities.PublishingUtility.GetPageLayouts(ctx);
                    foreach (string layoutName in values)
                    {
                        // Empty names and names that GetPageLayout cannot find add nothing to the
                        // OR group.
                        if (!string.IsNullOrEmpty(layoutName))
                        {
                            global::BrineRia.SharePointExtensions.Provisioning.Utilities.PublishingUtility.PageLayout page =
                                global::BrineRia.SharePointExtensions.Provisioning.Utilities.PublishingUtility.GetPageLayout(layouts, layoutName);
                            if (page != null)
                            {
                                
                                //Resolve content type
                                SPContentTypeId neededContentTypeId = ContentTypeUtility.FindContentTypeInList(list, page.AssociatedContentTypeId);
                                ors.Add(root.Eq(root.FieldRef(SPBuiltInFieldId.ContentTypeId), neededContentTypeId));
                            }
                        }
                    }
                }
                condition = root.And(layoutRef, (CamlQuery.CamlExpression)ors);
            }
            else
            {
                condition = layoutRef;
            }

            root.Where(condition);
            // The XML built by CamlQuery becomes the query text, after Where has been given the
            // final condition.
            query.Query = root.Xml;
            // The publishing columns are requested alongside the file references, so the
            // sub-actions can read layout and scheduling fields without loading them one by one.
            query.ViewFields = "<FieldRef Name='DocIcon'/>" +
               "<FieldRef Name='FSObjType'/>" +
               "<FieldRef Name='FileRef'/>" +
               "<FieldRef Name='FileLeafRef'/>" +
               "<FieldRef Name='UniqueId'/>" +
               "<FieldRef Name='ContentType'/>" +
               "<FieldRef Name='ContentTypeId'/>" +
               "<FieldRef Name='PublishingPageLayout'/>" +
               "<FieldRef Name='PublishingStartDate'/>" +
               "<FieldRef Name='PublishingExpirationDate'/>" +
               "<FieldRef Name='PublishingVariationGroupID'/>";

            SPListItemCollection items = list.GetItems(query);
            foreach (SPListItem itm in items)
            {
                try
                {
                    SPFile file = itm.File;
                    // Every returned item that has a file is collected with no further name check,
                    // because the query has already restricted the file type.
                    if (file != null)
                    {
                        views.Add(file);
                    }
                }
                catch (Exception ex)
                {
                    ctx.Log.Error("Failed to get publishing pages", ex);
                }
            }



            return views;
        }
        #endregion

        /// <summary>
        /// Lets the base class find the Pages library when the context holds no list, using the
        /// same lookup as GetFiles.
        /// </summary>
        protected override SPList GetDefaultList(SetupContext ctx)
        {
            return global::BrineRia.SharePointExtensions.Provisioning.Utilities.PublishingUtility.GetPagesList(ctx.Web);
        }
    }
}
