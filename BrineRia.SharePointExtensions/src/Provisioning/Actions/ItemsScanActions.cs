namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Xml;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using BrineRia.SharePointExtensions.Provisioning.Conditions;
    using BrineRia.SharePointExtensions.Provisioning.Engine;
    using BrineRia.SharePointExtensions.Provisioning.Utilities;
    using System.Text;

    /// <summary>
    /// Base class for setup actions that executes CAML queries for items in a list 
    /// </summary>
    public abstract class BaseCompositeItemsSetupAction : CompositeSetupAction
    {
        /// <summary>
        /// Creates instance of the BaseCompositeListItemQuerySetupAction class.
        /// </summary>
        internal BaseCompositeItemsSetupAction()
            : base()
        {
        }

        /// <summary>
        /// Creates instance of the BaseCompositeListItemQuerySetupAction class.
        /// </summary>
        /// <param name="name">Name of action - used for debugging purposes.</param>
        protected BaseCompositeItemsSetupAction(string name)
            : base(name)
        {
        }

        #region Action Parameters

        /// <summary>
        /// When true, results are read page by page until the last page.
        /// </summary>
        [Browsable(true)]
        public bool Paged { get; set; }
        
        /// <summary>
        /// Zero means no row limit is set on the query.
        /// </summary>
        [Browsable(true)]
        public uint RowLimit { get; set; }

        /// <summary>
        /// Null is treated as true by RefetchItem.
        /// </summary>
        [Browsable(true)]
        public bool? Refetch {get;set;}

        #endregion

        #region CompositeSetupAction implementation

        /// <summary>
        /// Executes action via SPQuery or and executes sub-actions for list item
        /// </summary>
        /// <param name="ctx">Setup context</param>
        /// <returns>Result of running action</returns>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();
            // Falls back to GetDefaultList only when the context holds no list. If neither gives a
            // list, the action cannot run.
            if (list == null)
            {
                list = GetDefaultList(ctx);
                if (list == null)
                {
                    throw new SetupException(string.Format("Queries in action {0} requires list context", ActionName));
                }
            }

            // When IsRequired is false, the action is Ignored before any query is built.
            if (!IsRequired(ctx, list))
            {
                return SetupActionResult.Ignored;
            }

            SetupActionResult result = null;
            SPQuery query = null;
            SPListItemCollection items = null;
            try
            {
                query = GetQuery(ctx, list);
                if (query == null)
                {
                    throw new SetupException("No Query returned");
                }
                // A RowLimit of zero leaves the SPQuery default in place.
                if (RowLimit > 0)
                {
                    query.RowLimit = RowLimit;
                }

                if (ctx.Log.IsDebugEnabled)
                {
                    ctx.Log.Debug(String.Format("Query items in list {0}: {1}", list.Title, query.Query));
                }
                
                items = list.GetItems(query);
            }
            catch (System.Exception ex)
            {
                // Errors while building or running the first query become an error result rather
                // than an exception.
                ctx.Log.Error("Failed to get items.", ex);
                return SetupActionResult.CreateError(ex.Message);
            }

            int count;
            try
            {
                count = 0;

                // Paged mode follows ListItemCollectionPosition from batch to batch until it comes
                // back null, so every matching item is visited. Non-paged mode handles only the
                // first batch, which RowLimit may cap.
                if (this.Paged)
                {
                    while (items != null && items.Count > 0)
                    {
                        count += items.Count;
                        foreach (SPListItem item in items)
                        {
                            result = SetupActionResult.Combine(result, RunForItem(ctx, item));
                        }

                        if (items.ListItemCollectionPosition != null)
                        {
                            // The position must come from the batch just read. Reusing an older
                            // one would fetch the same page again.
                            query.ListItemCollectionPosition = items.ListItemCollectionPosition;

                            items = list.GetItems(query);
                        }
                        else
                        {
                            items = null;
                        }
                    }
                }
                else
                {
                    // Without paging, a RowLimit above zero means items past that limit are never
                    // processed.
                    count = items.Count;
                    foreach (SPListItem item in items)
                    {
                        result = SetupActionResult.Combine(result, RunForItem(ctx, item));
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Scan failures are logged, not rethrown. The result from items already processed
                // is still returned.
                ctx.Log.Error(string.Format("Failed to scan items in list {0}", list.Title), ex);
            }

            // Null when the query returns no items.
            return result;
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
        /// In case no list as setup object, you could override this method and
        /// return a default list if any.
        /// </summary>
        /// <param name="ctx">Setup context.</param>
        /// <returns>Any list or null</returns>
        /// <remarks>This method is called ONLY if list is null</remarks>
        protected virtual SPList GetDefaultList(SetupContext ctx)
        {
            return null;
        }

        /// <summary>
        /// Determines if the setup context should contain an item fetched directly
        /// from the list, or a reference to the item returned by the list item collection.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Set this option to true if you use the scanner to validate principals in list item fields. 
        /// You will experience a serious performance penalty by refetching every item, but you will be 
        /// able to validate the updated values in the actions contained by the scanner.
        /// </para>
        /// <para>
        /// If you don't refetch the item, you will be able to validate settings on the item, but 
        /// not on principals (i.e. site users, site groups and domain groups).
        /// </para>
        /// <para>
        /// Default value is TRUE.
        /// </para>
        /// </remarks>
        protected virtual bool RefetchItem(SetupContext ctx)
        {
            // When Refetch is not set, items are refetched.
            return this.Refetch.HasValue ? this.Refetch.Value : true;
        }

        /// <summary>
        /// Gets the query for this scan action.
        /// </summary>
        /// <param name="ctx">Setup context.</param>
        /// <param name="list">List to scan (if any).</param>
        /// <returns>SPQuery to execute.</returns>
        protected abstract SPQuery GetQuery(SetupContext ctx, SPList list);


        #endregion

        /// <summary>
        /// Execute subactions vs one list item
        /// </summary>
        /// <param name="ctx">Setup context</param>
        /// <param name="item">List item to process</param>
        /// <returns>Result of running actions</returns>
        private SetupActionResult RunForItem(SetupContext ctx, SPListItem item)
        {
            if (ctx.Log.IsInfoEnabled)
            {
                ctx.Log.Info(String.Format("Run for item '{0}' ... ", item.Url));
            }


            SetupActionResult result = null;
            Guid uniqueId = item.UniqueId;
            string idString = item.ID.ToString();
            SetupContext listItemCtx = null;
            try
            {
                if (RefetchItem(ctx))
                {
                    // The refetch loads the item directly by ID, so subactions see its current
                    // stored values instead of the fields returned by the query. This costs one
                    // extra round trip per item.
                    item = item.ParentList.GetItemById(item.ID);
                }
                // The child context carries this item as its subobject, so subactions resolve the
                // item from it.
                listItemCtx = new SetupContext(ctx, null, item);
                result = ExecuteSubactions(listItemCtx);
            }
            //HACK: the SharePoint 2007 object model doesn't seem to like to expose deleted objects anywhere, and if
            //they get deleted while we're enumerating them, an exception will be raised.
            catch (ObjectDeletedScanException) { }

            return result;
        }
    }

    [SetupAction("AllItems")]
    public sealed class AllItemsSetupAction : BaseCompositeItemsSetupAction
    {
        public AllItemsSetupAction()
            : base("AllItems")
        {
        }

        private ICondition includeFolder;

        /// <summary>
        /// Evaluated on each GetQuery call. When not set, it counts as false.
        /// </summary>
        [Browsable(true)]
        public ICondition IncludeFolder {
            get {
                return includeFolder;
            }
            set {
                includeFolder = value;
            }
        }

        protected override SPQuery GetQuery(SetupContext ctx, SPList list)
        {
            // RecursiveAll returns folders as well as items in all subfolders. Recursive returns
            // only the items. Folders are excluded unless IncludeFolder evaluates to true.
            bool includeF = ctx.Check(includeFolder, false);
            SPQuery query = new SPQuery();
            query.ViewAttributes = String.Format("Scope='{0}'", includeF ? "RecursiveAll" : "Recursive");
            query.MeetingInstanceId = -2;
            return query;
        }
    }

    /// <summary>
    /// List scanner for query items.
    /// </summary>
    public abstract class BaseQueryItemsSetupAction : BaseCompositeItemsSetupAction
    {
        /// <summary>
        /// Creates instance of the BaseCompositeQueryItemsSetupAction class.
        /// </summary>
        public BaseQueryItemsSetupAction(string name)
            : base(name)
        {
        }

        #region Parameters

        /// <summary>
        /// View scope setting for CAML queyr.
        /// </summary>
        /// <remarks>
        /// Defaults to null. Set this to "Recursive" to retrieve all documents stored in sub folders of the list.
        /// </remarks>
        [Browsable(true)]
        public string Scope { get; set; }

        /// <summary>
        /// View fields for CAML query.
        /// </summary>
        /// <remarks>
        /// Defaults to null. Well not null, but it does not specify any fields if you do not.
        /// </remarks>
        [Browsable(true)]
        public string ViewFields { get; set; }

        /// <summary>
        /// Specifies the folder to query (if any).
        /// </summary>
        /// <remarks>
        /// An empty value or "." uses the folder from the setup context; any other value is
        /// relative to the root folder of the list.
        /// </remarks>
        [Browsable(true)]
        public string Folder { get; set; }

        #endregion

        #region CompositeSetupAction implementation
        protected override SPQuery GetQuery(SetupContext ctx, SPList list)
        {
            SPQuery query = new SPQuery();
            // With no Scope, ViewAttributes is not set and the query keeps its default scope.
            if (this.Scope != null)
            {
                query.ViewAttributes = String.Format("Scope='{0}'", Scope);
            }

            query.Query = GetCamlQuery(ctx, list);
            
            
            if (this.Folder != null)
            {
                SPFolder folder = null;
                // An empty value or "." takes the folder from the context.
                if (Folder.Length == 0 || Folder == ".")
                {
                    folder = ctx.GetSubobject<SPFolder>();
                }
                else
                {
                    // For example, Folder "Archive/2" on a list rooted at "/sites/a/Docs" resolves
                    // to "/sites/a/Docs/Archive/2".
                    folder = ctx.Web.GetFolder(SPUrlUtility.CombineUrl(list.RootFolder.ServerRelativeUrl, Folder));
                }
                query.Folder = folder;
            }
            IList<string> viewFields = GetViewFields(ctx, list);
            // When GetViewFields returns null, query.ViewFields is not set.
            if (viewFields != null)
            {
                StringBuilder viewSB = new StringBuilder();
                foreach (string viewField in viewFields)
                {
                    // Each name is inserted as written. For example, "Title" becomes <FieldRef
                    // Name="Title"/>.
                    viewSB.Append("<FieldRef Name=\"");
                    viewSB.Append(viewField);
                    viewSB.Append("\"/>");
                }
                query.ViewFields = viewSB.ToString();
            }

            return query;
        }

        protected virtual IList<string> GetViewFields(SetupContext ctx, SPList list)
        {
            IList<string> viewFields = null;
            if (ViewFields != null)
            {
                viewFields = CommonUtility.SplitParameterList(ViewFields);
            }
            return viewFields;
        }

        protected abstract string GetCamlQuery(SetupContext ctx, SPList list);


        #endregion

    }

    /// <summary>
    /// List scanner for CAML query items.
    /// </summary>
    [SetupAction("QueryItems")]
    public sealed class QueryItemsSetupAction : BaseQueryItemsSetupAction
    {
        public QueryItemsSetupAction()
            : base("QueryItems")
        {
        }

        #region Parameters
        /// <summary>
        /// Raw CAML query.
        /// </summary>
        /// <remarks>
        /// The CAML query does not validate in any way.
        /// </remarks>
        [Browsable(true)]
        public SetupProperty Query { get; set; }

        #endregion

        protected override string GetCamlQuery(SetupContext ctx, SPList list)
        {
            return ctx.Eval(Query);
        }
    }

    [SetupAction("QueryItemsOfContentType")]
    public sealed class QueryItemsOfContentTypeScanAction : BaseQueryItemsSetupAction
    {
        public QueryItemsOfContentTypeScanAction()
            : base("QueryItemsOfContentType")
        {
        }

        #region Parameters

        [Browsable(true)]
        public SetupProperty ContentType { get; set; }

        #endregion

        protected override string GetCamlQuery(SetupContext ctx, SPList list)
        {
            StringBuilder query = new StringBuilder();
            query.Append("<Where>");
            // With no ContentType parameter, the query matches the context content type by exact
            // id.
            if (ContentType == null)
            {
                // Use context
                SPContentType ct = ctx.GetSubobject<SPContentType>();
                if (ct == null)
                {
                    throw new SetupException("Missing content type");
                }
                ctx.Log.Debug(String.Format("Query list with content type {0} from context", ct.Name));
                query.Append("<Eq><FieldRef Name=\"ContentTypeId\"/><Value Type=\"ContentTypeId\">");
                query.Append(ct.Id.ToString());
                query.Append("</Value></Eq>");
            }
            else
            {
                string ctName = ctx.Eval(ContentType);
                // A value starting with "0x" is taken as an id. BeginsWith then matches that
                // content type and every one derived from it.
                if (ctName.StartsWith("0x"))
                {
                    query.Append("<BeginsWith><FieldRef Name=\"ContentTypeId\"/><Value Type=\"ContentTypeId\">");
                    query.Append(ctName);
                    query.Append("</Value></BeginsWith>");
                }
                else
                {
                    SPContentTypeId ctId = SPContentTypeId.Empty;
                    // The name is compared, ignoring case, against the list's content types, and
                    // the first match is used. If nothing matches, the query is an empty
                    // <Where></Where>.
                    foreach (SPContentType lct in list.ContentTypes)
                    {
                        if (lct.Name.Equals(ctName, StringComparison.OrdinalIgnoreCase))
                        {
                            query.Append("<Eq><FieldRef Name=\"ContentTypeId\"/><Value Type=\"ContentTypeId\">");
                            query.Append(lct.Id.ToString());
                            query.Append("</Value></Eq>");
                            break;
                        }
                    }
                }
            }
            query.Append("</Where>");

            return query.ToString();
        }
    }

    /// <summary>
    /// List Scanner for items in a view
    /// </summary>
    [SetupAction("QueryItemsInView")]
    public sealed class QueryItemsInViewScanAction : BaseQueryItemsSetupAction
    {
        public QueryItemsInViewScanAction()
            : base("QueryItemsInView")
        {
        }


        [Browsable(true)]
        public string View { get; set; }

        protected override string GetCamlQuery(SetupContext ctx, SPList list)
        {
            SPView view = null;
            // A null or empty View uses the list's default view.
            if (string.IsNullOrEmpty(this.View))
            {
                view = list.DefaultView;
            }
            else
            {
                view = SharePointUtility.GetView(list, this.View);
            }

            // Only the view's query text is used. The view's fields, scope and row limit come from
            // this action's own parameters.
            return view.Query;
        }
    }

    [SetupAction("QueryItemsOfType")]
    public sealed class QueryFileTypeItemsScanAction : BaseQueryItemsSetupAction
    {
        public QueryFileTypeItemsScanAction()
            : base("QueryItemsOfType")
        {
            // The default is set to Recursive so that files in subfolders are included. It can
            // still be changed through Scope.
            this.Scope = "Recursive";
        }

        [Browsable(true)]
        public string Type { get; set; }

        protected override bool IsRequired(SetupContext ctx, SPList list)
        {
            // Lists other than document libraries are reported as Ignored.
            return list.BaseType == SPBaseType.DocumentLibrary;
        }

        protected override string GetCamlQuery(SetupContext ctx, SPList list)
        {
            return GetCamlExpressionForFileType(Type);
        }

        /// <summary>
        /// Prepare filter per file type
        /// </summary>
        /// <param name="typeString">Type to query (single value, or comma/semicolon separated values).</param>
        /// <returns>CAML for query as string</returns>
        /// <remarks>The search is based on the DocIcon column.</remarks>
        private static string GetCamlExpressionForFileType(string typeString)
        {
            // An empty Type yields a null query string, so no Where clause is built.
            if (string.IsNullOrEmpty(typeString))
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();
            // Both ';' and ',' separate values. For example, "docx" gives an Eq on DocIcon, and
            // "docx;pdf" gives an In with two values.
            string[] types = typeString.Split(new char[] { ';', ',' });
            if (types.Length == 1)
            {
                sb.Append("<Where>");
                sb.Append("<Eq><FieldRef Name=\"DocIcon\"/><Value Type=\"Computed\">");
                sb.Append(types[0]);
                sb.Append("</Value></Eq>");
                sb.Append("</Where>");
            }
            else if (types.Length > 1)
            {
                sb.Append("<Where>");
                sb.Append("<In><FieldRef Name=\"DocIcon\"/><Values>");
                foreach (string type in types)
                {
                    sb.Append("<Value Type=\"Computed\">");
                    sb.Append(type);
                    sb.Append("</Value>");
                }
                sb.Append("</Values></In>");
                sb.Append("</Where>");
            }
            else
            {
                return null;
            }

            return sb.ToString();
        }
    }
}
