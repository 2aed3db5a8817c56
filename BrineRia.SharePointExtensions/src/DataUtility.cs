/*
 * Reads SharePoint list items into ADO.NET DataTables and DataSets, and turns numbered
 * query-string parameters into filter and sort expressions for a DataTable. GetItems is the single
 * retrieval path. It runs a CAML query (on top of a view if one is named), or a named or default
 * view, or the whole list. GetData, GetDataList and GetDataSingle convert that collection with
 * GetDataTable and name the table after the list. GetDataSingle can also add an Attachments table.
 * FilterAndSortFromContext reads FilterFieldN/FilterValueN and SortN parameters and builds the
 * expressions through AppendFilter and AppendSort, whose text is passed to DataTable.Select.
 */
using System;
using System.Text;
using System.Data;
using System.Web;
using System.Resources;
using System.Threading;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;

using Microsoft.SharePoint;

using BrineRia.Common.Logging;

#pragma warning disable 1591

namespace BrineRia.SharePointExtensions
{
using C = BrineRia.Common.Utils.StringUtility;
/// <summary>
/// Helper class for getting/filtering/sorting SharePoint data.
/// </summary>
internal sealed class DataUtility {

    //
    // f i e l d s
    //

    private static ILog s_log = LogFactory.GetLogger(typeof(DataUtility));
    /// <summary>
    /// Supplies localized message formats, such as the view-not-found error that GetItems raises.
    /// </summary>
    private static readonly ResourceManager resourceManager = new ResourceManager(typeof(DataUtility));

    //
    // p u b l i c   c o n s t r u c t o r s
    //

    private DataUtility() {
    }

    //
    // p r i v a t e   m e t h o d s
    //

    private static string LoadResource(string id) {

        // Lookups follow the calling thread's culture, so the same id can give different text per
        // request.
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        string resource = null;

        try {
            resource = resourceManager.GetString(id,culture);
        }
        catch(Exception) {
            // If the lookup throws, the resource id itself is returned, so String.Format still
            // produces a readable message.
            resource = id;
        }

        return resource;
    }

    //
    // p u b l i c   m e t h o d s
    //
    public static DataTable AddWebInformation(DataTable table,SPWeb web,SPList list) {
        // Each column is added only when it is missing, so calling this twice on the same table
        // does not raise a duplicate-column error.
        if(!table.Columns.Contains("WebName")) {
            table.Columns.Add(new DataColumn("WebName",typeof(string)));
        }
        if(!table.Columns.Contains("WebUrl")) {
            table.Columns.Add(new DataColumn("WebUrl",typeof(string)));
        }
        if(!table.Columns.Contains("ListName")) {
            table.Columns.Add(new DataColumn("ListName",typeof(string)));
        }

        // Web title and URL are read once before the loop, while list.Title is read again for
        // every row.
        string title = web.Title;
        string url = web.Url;

        foreach(DataRow row in table.Rows) {
            row.BeginEdit();
            row["WebName"] = title;
            row["WebUrl"] = url;
            row["ListName"] = list.Title;
            row.EndEdit();
        }
        // AcceptChanges makes the stamped values the rows' original values, so they are not
        // reported as pending modifications.
        table.AcceptChanges();

        return table;
    }

    public static DataTable GetData(HttpContext context,SPList list,string viewName) {
        // A null query string makes GetItems fall back to the view, or to the whole list when
        // there is no view name.
        return GetData(context,list,viewName,null);
    }

    public static DataTable GetData(HttpContext context,SPList list,string viewName,string queryString) {
        return GetData(context,list,viewName,queryString,0);
    }

    public static DataTable GetData(HttpContext context,SPList list,string viewName,string queryString,uint maxRows) {
        SPListItemCollection items = GetItems(list,viewName,queryString,null,maxRows);
        // GetDataTable can return null, so callers of GetData must handle a null table as well as
        // an empty one.
        DataTable dataTable = items.GetDataTable();
        if(s_log.IsDebugEnabled) {
            if(dataTable != null) {
                s_log.Debug(String.Format("Return DataTable with {0} Rows ({1} items).",dataTable.Rows.Count,items.Count));
            }
            else if(items.Count > 0) {
                s_log.Warn(String.Format("Return empty DataTable ({0} items).",items.Count));
            }
        }
        return dataTable;
    }

    private void FilterAndSortFromContext(DataTable dataTable,HttpContext ctx) {
        
        String filterField;
        String filterValue;
        String sortField;
        int i;

        // check if any parameters 

        if((ctx.Request.QueryString["FilterField" + 1] == null || ctx.Request.QueryString["FilterField" + 1].Length == 0) &&
           (ctx.Request.QueryString["Sort"        + 1] == null || ctx.Request.QueryString["Sort"        + 1].Length == 0)) {
            // Parameters are numbered from 1, so the method does nothing unless FilterField1 or
            // Sort1 is present; a FilterField2 without FilterField1 is ignored.
            return;
        }

        // apply any parameters 

        if(dataTable != null) {
            StringBuilder filterString = new StringBuilder();
            StringBuilder sortString   = new StringBuilder();

            i = 1;
            while(true) {
                // The loop stops at the first index whose field or value is missing or empty. For
                // example, FilterField1=Title, FilterValue1=A*, FilterField2=Status,
                // FilterValue2=Open gives "[Title] like 'A*' and [Status] = 'Open'".
                filterField = ctx.Request.QueryString["FilterField" + i];
                filterValue = ctx.Request.QueryString["FilterValue" + i];
                if(filterField == null || filterField.Length == 0 || filterValue == null || filterValue.Length == 0) {
                    break;
                }
                if(!AppendFilter(filterString,dataTable.Columns,filterField,filterValue)) {
                    // Filtering on a name that is not a column of the table aborts the whole
                    // request rather than skipping that filter.
                    throw new ApplicationException(String.Format(@"Unknown attribute '{0}'",filterField));
                }
                i++;
            }

            i = 1;
            while(true) {
                sortField = ctx.Request.QueryString["Sort" + i];
                if(sortField == null || sortField.Length == 0) {
                    break;
                }
                // AppendSort returns null on success, or the unknown column name with any leading
                // +/- sign removed.
                sortField = AppendSort(sortString,dataTable.Columns,sortField);
                if(sortField != null) {
                    throw new ApplicationException(String.Format(@"Unknown attribute '{0}'",sortField));
                }
                i++;
            }

            // Filter and sort are applied together in one Select call, after both expressions are
            // fully built.
            dataTable.Select(filterString.ToString(),sortString.ToString());
        }
    }

    //
    // i n t e r n a l  m e t h o d s
    //

    internal static DataSet GetDataList(HttpContext context,SPList list,string viewName) {
        // Without a row limit or emptyDataset flag, every matching item is returned, and null
        // comes back when there is no table.
        return GetDataList(context,list,viewName,null,0);
    }

    internal static DataSet GetDataList(HttpContext context,SPList list,string viewName,string queryString) {
        return GetDataList(context,list,viewName,queryString,0);
    }

    internal static DataSet GetDataList(HttpContext context,SPList list,string viewName,string queryString,uint maxRows) {
        return GetDataList(context,list,viewName,queryString,maxRows,false);
    }

    internal static DataSet GetDataList(HttpContext context,SPList list,string viewName,string queryString,uint maxRows,bool emptyDataset) {
        SPListItemCollection items  = GetItems(list,viewName,queryString,null,maxRows);
        DataSet              dataSet = null;
        DataTable            dataTable = items.GetDataTable();
        if(dataTable != null) {
            dataSet = new DataSet();
            dataTable.TableName = list.Title;
            dataSet.Tables.Add(dataTable);
        }
        else if(emptyDataset) {
            // With emptyDataset set, callers get a DataSet holding an empty table named after the
            // list instead of null.
            dataSet = new DataSet();
            dataTable = new DataTable(list.Title);
            dataSet.Tables.Add(dataTable);
        }
        if(s_log.IsDebugEnabled) {
            if(dataTable != null) {
                s_log.Debug(String.Format("Return DataSet with {0} Rows ({1} items).",dataTable.Rows.Count,items.Count));
            }
            else if(items.Count > 0) {
                s_log.Warn(String.Format("Return empty DataSet ({0} items).",items.Count));
            }
        }
        return dataSet;
    }

    internal static DataSet GetDataSingle(HttpContext context,SPList list,string viewName,string queryString) {
        // Attachments are collected only for lists that are not document libraries and that have
        // attachments enabled.
        bool addAttachments = list.BaseType != SPBaseType.DocumentLibrary && list.EnableAttachments == true;
        return GetDataSingle(context,list,viewName,queryString,addAttachments);
    }

    internal static DataSet GetDataSingle(HttpContext context,SPList list,string viewName,string queryString,bool addAttachments) {
        // A row limit of 1 keeps only the first item matching the view or query.
        SPListItemCollection items  = GetItems(list,viewName,queryString,null,1);
        DataSet              dataSet = null;
        DataTable            dataTable = items.GetDataTable();
        if(dataTable != null) {
            dataSet = new DataSet();
            dataTable.TableName = list.Title;
            dataSet.Tables.Add(dataTable);
            //
            // get attachments to Dataset one table called 'Attachment'
            //
            if(addAttachments && items.Count == 1) {
                DataTable attachments = new DataTable("Attachments");
                attachments.Columns.Add("Name",typeof(string));
                attachments.Columns.Add("Url" ,typeof(string));


                SPListItem item = items[0];
                // remove the "view" from the item to ensure all attachments are included
                if(viewName != null && viewName.Length > 0) {
                    item = list.GetItemById(item.ID);
                }

                DataRow row;
                foreach(string name in item.Attachments) {
                    row = attachments.NewRow();
                    row["Name"] = name;
                    // The link is the attachment collection's UrlPrefix followed directly by the
                    // file name, with nothing inserted between them.
                    row["Url" ] = item.Attachments.UrlPrefix + name;
                    attachments.Rows.Add(row);
                }

                dataSet.Tables.Add(attachments);
            }
        }
        return dataSet;
    }

    /// <summary>
    /// Get items matching query and/or view parameters.
    /// </summary>
    /// <param name="list"    >Source list.</param>
    /// <param name="viewName">View name ('.' for default view).</param>
    /// <param name="queryString" >Query enumerable of key/value pairs.</param>
    /// <returns>Items</returns>
    internal static SPListItemCollection GetItems(SPList list,string viewName,string queryString,string scope) {
        // A maxRows of 0 means no RowLimit is set on the query.
        return GetItems(list,viewName,queryString,scope,0);
    }

    /// <summary>
    /// Get items matching query and/or view parameters.
    /// </summary>
    /// <param name="list"    >Source list.</param>
    /// <param name="viewName">View name ('.' for default view).</param>
    /// <param name="queryString" >Query enumerable of key/value pairs.</param>
    /// <returns>Items</returns>
    internal static SPListItemCollection GetItems(SPList list,string viewName,string queryString,string scope,uint maxRows) {
        SPListItemCollection items = null;
        // Precedence: a non-empty CAML query string wins, with the named view as its base if
        // given; otherwise the view alone is used; otherwise all list items.
        if(queryString != null && queryString.Length > 0) {
            SPQuery query = null;
            if(viewName != null && viewName.Length > 0) {

                SPView view = null;
                // "." selects the list's default view; any other name is resolved through
                // SharePointUtility.GetView.
                if(viewName == ".") {
                    view = list.DefaultView;
                }
                else {
                    view = SharePointUtility.GetView(list,viewName);
                }
                if(view == null) {
                    // The localized format receives the list title as {0} and the view name as
                    // {1}.
                    throw new ApplicationException(String.Format(LoadResource("error.view.notfound"),
                                                   list.Title,viewName));
                    
                }
                // The query starts from the view's settings, then its Query text is replaced by
                // queryString on the next step.
                query = new SPQuery(view);
            }
            else {
                query = new SPQuery();
            }

            query.Query = queryString;
            if(maxRows > 0) {
                // RowLimit is touched only for positive values, so 0 keeps whatever limit the view
                // or the default SPQuery carries; maxRows has no effect in the view-only and
                // whole-list branches.
                query.RowLimit = maxRows;
            }
            

            if(s_log.IsDebugEnabled) {
                s_log.Debug(String.Format("Get items matching query '{0}' (QueryFormat: {1})",query.Query,queryString));
            }
            items = list.GetItems(query);

            if(s_log.IsInfoEnabled) {
                s_log.Info(String.Format("Found {1} items matching query '{0}",query.Query,items.Count));
            }
        }
        else if(viewName != null && viewName.Length > 0) {

            SPView view = null;
            if(viewName == ".") {
                view = list.DefaultView;
            }
            else {
                view = SharePointUtility.GetView(list,viewName);
            }
            if(view == null) {
                throw new ApplicationException(String.Format(LoadResource("error.view.notfound"),
                                               list.Title,viewName));

            }
            if(s_log.IsDebugEnabled) {
                s_log.Debug(String.Format("Get items in view '{0}'",view.Title));
            }

            items = list.GetItems(view);

        }
        else {
            if(s_log.IsDebugEnabled) {
                s_log.Debug(String.Format("Get items in list",list.Title));
            }

            // The whole-list branch applies neither a view nor a row limit.
            items = list.Items;
        }
        return items;
    }

    /// <summary>
    /// Returns false without changing the builder when the column is unknown; otherwise it adds one
    /// condition, joined to earlier ones with " and ".
    /// </summary>
    private static bool AppendFilter(StringBuilder filter,DataColumnCollection columns,string filterField,string filterValue) {
        DataColumn column = columns[filterField];
        if(column == null) {
            return false;
        }

        if(filter.Length != 0) {
            filter.Append(@" and ");
        }
        // The field name is wrapped in brackets so that names with spaces or symbols parse in a
        // DataTable expression.
        filter.Append('[');
        filter.Append(filterField);
        filter.Append(']');

        if(filterValue == null) {
            filter.Append(" is null ");
        }
        else if(column.DataType == typeof(string)) {
            // A '*' in a string value switches to LIKE and is passed through as the wildcard. %, [
            // and ] are bracketed to make them literal, and quotes are doubled. For example, 50%*
            // becomes like '50[%]*'.
            if(filterValue.IndexOf('*') >= 0) {
                filter.Append(@" like '");
                for(int index=0 ; index < filterValue.Length ; index++) {
                    switch(filterValue[index]) {
                        case '%':
                        case '[':
                        case ']':
                            filter.Append('[');
                            filter.Append(filterValue[index]);
                            filter.Append(']');
                            break;
                        case '\'':
                            filter.Append(filterValue[index]);
                            filter.Append(filterValue[index]);
                            break;
                        default:
                            filter.Append(filterValue[index]);
                            break;
                    }
                }
            }
            else {
                filter.Append(" = '");
                filter.Append(filterValue.Replace("'","''"));
            }
            // This one closing quote ends both the LIKE and the equality forms.
            filter.Append('\'');
        }
        else if(filterValue.Length == 0) {
            // For non-string columns, an empty value is treated as a null test.
            filter.Append(@" is null ");
        }
        else if(column.DataType == typeof(DateTime)) {
            // Parsing uses the current culture and throws on unparsable text. The value becomes an
            // inclusive range that grows by one unit of its finest non-zero part. For example,
            // 14:30:00 gives 14:30 to 14:31, 14:30:15 gives one second, and a midnight value
            // covers the whole day up to the next midnight.
            DateTime tm = DateTime.Parse(filterValue);

            filter.Append(" >= #");
            filter.Append(tm.ToString("yyyy-MM-dd HH:mm:ss"));
            filter.Append(@"# and [");
            filter.Append(filterField);
            filter.Append(@"] <= #");

            if(tm.Second != 0) {
                tm += new TimeSpan(0,0,1);
            }
            else if(tm.Minute != 0) {
                tm += new TimeSpan(0,1,0);
            }
            else if(tm.Hour != 0) {
                tm += new TimeSpan(1,0,0);
            }
            else {
                tm += new TimeSpan(1,0,0,0);
            }

            filter.Append(tm.ToString("yyyy-MM-dd HH:mm:ss"));
            filter.Append('#');
        }
        else {
            // Other types, such as numbers, are appended unquoted exactly as given.
            filter.Append(@" = ");
            filter.Append(filterValue);
        }

        return true;
    }

    private static string AppendSort(StringBuilder sort,DataColumnCollection columns,string sortField) {
        bool desc;
        // A leading '+' or '-' is stripped, and '-' selects descending order. For example,
        // Sort1=-Modified and Sort2=Title give "[Modified] desc, [Title]".
        switch(sortField[0]) {
            case '+':
                sortField = sortField.Substring(1);
                desc = false;
                break;
            case '-':
                sortField = sortField.Substring(1);
                desc = true;
                break;
            default:
                desc = false;
                break;
        }
                
        DataColumn column = columns[sortField];
        if(column == null) {
            // The unknown name is returned, and nothing is appended to the builder.
            return sortField;
        }

        if(sort.Length != 0) {
            sort.Append(", ");
        }
        sort.Append('[');
        sort.Append(sortField);
        sort.Append(']');
        if(desc) {
            sort.Append(@" desc");
        }

        return null;
    }
}
}
#pragma warning restore 1591
