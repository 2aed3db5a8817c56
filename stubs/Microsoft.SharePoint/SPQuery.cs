// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A CAML query on a list. The stand-in evaluates, on the in-memory items: the Where element with
    /// Eq, Neq, Gt, Lt, Geq, Leq, Contains, BeginsWith, IsNull, IsNotNull, In, And, Or on FieldRef
    /// Name or ID (LookupId='TRUE' compares lookup ids) with Value; OrderBy; RowLimit with paging;
    /// Folder; and the Scope of ViewAttributes (Recursive, RecursiveAll, FilesOnly). ViewFields only
    /// name the fields to read: every field of an item can be read.
    /// </summary>
    public partial class SPQuery
    {
        private string m_query = "";
        private string m_viewFields = "";
        private string m_viewAttributes = "";
        private uint m_rowLimit;
        private SPFolder m_folder;
        private SPListItemCollectionPosition m_position;

        public SPQuery()
        {
        }

        /// <summary>
        /// A query with the view's Where, OrderBy, fields, row limit and scope.
        /// </summary>
        public SPQuery(SPView view)
        {
            m_query = view.Query ?? "";
            m_rowLimit = view.RowLimit;
            if (view.Scope != SPViewScope.Default)
            {
                m_viewAttributes = "Scope='" + view.Scope + "'";
            }
            foreach (string name in view.ViewFields)
            {
                m_viewFields += "<FieldRef Name='" + name + "' />";
            }
        }

        /// <summary>
        /// The inner CAML: Where and OrderBy elements.
        /// </summary>
        public string Query
        {
            get { return m_query; }
            set { m_query = value ?? ""; }
        }

        public string ViewFields
        {
            get { return m_viewFields; }
            set { m_viewFields = value ?? ""; }
        }

        public string ViewAttributes
        {
            get { return m_viewAttributes; }
            set { m_viewAttributes = value ?? ""; }
        }

        public uint RowLimit
        {
            get { return m_rowLimit; }
            set { m_rowLimit = value; }
        }

        public SPFolder Folder
        {
            get { return m_folder; }
            set { m_folder = value; }
        }

        public SPListItemCollectionPosition ListItemCollectionPosition
        {
            get { return m_position; }
            set { m_position = value; }
        }

        /// <summary>
        /// Run reads none of these six properties. SharePoint uses them to add required columns,
        /// attachment URLs and expanded recurring events for a calendar date or meeting instance,
        /// while in this stub they change nothing.
        /// </summary>
        public bool IncludeMandatoryColumns { get; set; }

        public bool ViewFieldsOnly { get; set; }

        public bool IncludeAttachmentUrls { get; set; }

        public bool ExpandRecurrence { get; set; }

        public int MeetingInstanceId { get; set; }

        public DateTime CalendarDate { get; set; }

        /// <summary>
        /// Runs the query on the list's rows.
        /// </summary>
        internal SPListItemCollection Run(SPList list, List<Hashtable> rows)
        {
            XElement root = XElement.Parse("<Query>" + m_query + "</Query>");
            XElement where = root.Element("Where");
            XElement condition = where == null ? null : FirstElement(where);
            SPViewScope scope = ReadScope();
            string folderUrl = (m_folder ?? list.RootFolder).ServerRelativeUrl.TrimEnd('/');

            List<Hashtable> selected = new List<Hashtable>();
            foreach (Hashtable row in rows)
            {
                if (!InScope(row, scope, folderUrl))
                {
                    continue;
                }
                if (condition == null || Evaluate(list, row, condition))
                {
                    selected.Add(row);
                }
            }

            XElement orderBy = root.Element("OrderBy");
            if (orderBy != null)
            {
                List<XElement> keys = new List<XElement>(orderBy.Elements("FieldRef"));
                selected.Sort(delegate(Hashtable a, Hashtable b)
                {
                    foreach (XElement key in keys)
                    {
                        string name = FieldName(list, key);
                        int result = CompareValues(a[name], b[name]);
                        if (string.Equals((string)key.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase))
                        {
                            result = -result;
                        }
                        if (result != 0)
                        {
                            return result;
                        }
                    }
                    return ((int)a["ID"]).CompareTo((int)b["ID"]);
                });
            }

            int start = m_position == null ? 0 : m_position.NextIndex;
            SPListItemCollectionPosition next = null;
            List<Hashtable> page = selected;
            if (start > 0 || (m_rowLimit > 0 && selected.Count - start > m_rowLimit))
            {
                int count = m_rowLimit > 0 ? (int)Math.Min(m_rowLimit, Math.Max(0, selected.Count - start)) : Math.Max(0, selected.Count - start);
                page = selected.GetRange(Math.Min(start, selected.Count), count);
                if (m_rowLimit > 0 && start + count < selected.Count)
                {
                    next = new SPListItemCollectionPosition(start + count);
                }
            }
            return new SPListItemCollection(list, page, next);
        }

        private SPViewScope ReadScope()
        {
            string attributes = m_viewAttributes ?? "";
            foreach (SPViewScope scope in new SPViewScope[] { SPViewScope.RecursiveAll, SPViewScope.Recursive, SPViewScope.FilesOnly })
            {
                if (attributes.IndexOf("'" + scope + "'", StringComparison.OrdinalIgnoreCase) >= 0
                    || attributes.IndexOf("\"" + scope + "\"", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return scope;
                }
            }
            return SPViewScope.Default;
        }

        private static bool InScope(Hashtable row, SPViewScope scope, string folderUrl)
        {
            string dir = row["FileDirRef"] as string ?? folderUrl;
            bool isFolder = row["FSObjType"] != null && Convert.ToInt32(row["FSObjType"]) == (int)SPFileSystemObjectType.Folder;
            bool direct = string.Equals(dir.TrimEnd('/'), folderUrl, StringComparison.OrdinalIgnoreCase);
            bool below = direct || dir.StartsWith(folderUrl + "/", StringComparison.OrdinalIgnoreCase);
            switch (scope)
            {
                case SPViewScope.RecursiveAll:
                    return below;
                case SPViewScope.Recursive:
                    return below && !isFolder;
                case SPViewScope.FilesOnly:
                    return direct && !isFolder;
                default:
                    return direct;
            }
        }

        private static XElement FirstElement(XElement parent)
        {
            foreach (XElement child in parent.Elements())
            {
                return child;
            }
            return null;
        }

        private static bool Evaluate(SPList list, Hashtable row, XElement condition)
        {
            string op = condition.Name.LocalName;
            if (op == "And" || op == "Or")
            {
                bool and = op == "And";
                foreach (XElement child in condition.Elements())
                {
                    bool result = Evaluate(list, row, child);
                    if (and && !result)
                    {
                        return false;
                    }
                    if (!and && result)
                    {
                        return true;
                    }
                }
                return and;
            }
            XElement fieldRef = condition.Element("FieldRef");
            if (fieldRef == null)
            {
                throw new SPException("One or more field types are not installed properly. Go to the list settings page to delete these fields.");
            }
            bool byId = string.Equals((string)fieldRef.Attribute("LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase);
            object stored = row[FieldName(list, fieldRef)];
            object actual = Normalize(stored, byId);
            switch (op)
            {
                case "IsNull":
                    return actual == null || (actual is string && ((string)actual).Length == 0);
                case "IsNotNull":
                    return !(actual == null || (actual is string && ((string)actual).Length == 0));
                case "In":
                    XElement values = condition.Element("Values");
                    if (values != null)
                    {
                        foreach (XElement value in values.Elements("Value"))
                        {
                            if (Matches(actual, stored, value, byId))
                            {
                                return true;
                            }
                        }
                    }
                    return false;
            }
            XElement expected = condition.Element("Value");
            if (expected == null)
            {
                throw new SPException("Cannot complete this action. Please try again.");
            }
            string text = ValueText(expected);
            switch (op)
            {
                case "Eq":
                    return Matches(actual, stored, expected, byId);
                case "Neq":
                    return !Matches(actual, stored, expected, byId);
                case "Gt":
                    return actual != null && CompareValues(actual, Typed(text, expected)) > 0;
                case "Lt":
                    return actual != null && CompareValues(actual, Typed(text, expected)) < 0;
                case "Geq":
                    return actual != null && CompareValues(actual, Typed(text, expected)) >= 0;
                case "Leq":
                    return actual != null && CompareValues(actual, Typed(text, expected)) <= 0;
                case "Contains":
                    return actual != null && Text(actual).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
                case "BeginsWith":
                    return actual != null && Text(actual).StartsWith(text, StringComparison.OrdinalIgnoreCase);
                default:
                    // CAML operators such as DateRangesOverlap or Membership, which SharePoint
                    // evaluates, reach this branch in the stub and throw.
                    throw new SPException("The CAML element " + op + " is not supported by this stand-in.");
            }
        }

        /// <summary>
        /// Eq on a multi-value lookup, or on a multi-choice value (";#a;#b;#"), matches when any of its values matches.
        /// </summary>
        private static bool Matches(object actual, object stored, XElement expected, bool byId)
        {
            string text = ValueText(expected);
            string storedText = stored as string;
            if (storedText != null && storedText.StartsWith(";#", StringComparison.Ordinal))
            {
                return Array.Exists(storedText.Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries),
                    delegate(string choice) { return CompareValues(choice, Typed(text, expected)) == 0; });
            }
            if (storedText != null && storedText.IndexOf(";#", StringComparison.Ordinal) >= 0)
            {
                foreach (SPFieldLookupValue value in new SPFieldLookupValueCollection(SafeLookup(storedText)))
                {
                    string part = byId ? value.LookupId.ToString(CultureInfo.InvariantCulture) : value.LookupValue;
                    if (CompareValues(part, Typed(text, expected)) == 0)
                    {
                        return true;
                    }
                }
                return false;
            }
            return actual != null && CompareValues(actual, Typed(text, expected)) == 0;
        }

        private static string SafeLookup(string storedText)
        {
            int id;
            string first = storedText.Substring(0, storedText.IndexOf(";#", StringComparison.Ordinal));
            return int.TryParse(first, out id) ? storedText : "0;#" + storedText;
        }

        private static string ValueText(XElement value)
        {
            XElement today = value.Element("Today");
            if (today != null)
            {
                int offset;
                int.TryParse((string)today.Attribute("OffsetDays") ?? (string)today.Attribute("Offset") ?? "0", out offset);
                return DateTime.Today.AddDays(offset).ToString("s", CultureInfo.InvariantCulture);
            }
            if (value.Element("Now") != null)
            {
                return DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
            }
            return value.Value;
        }

        private static object Typed(string text, XElement value)
        {
            string type = (string)value.Attribute("Type") ?? "Text";
            switch (type)
            {
                case "Integer":
                case "Counter":
                case "Number":
                case "Currency":
                case "Lookup":
                    double number;
                    return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (object)number : text;
                case "DateTime":
                    DateTime date;
                    return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? (object)date : text;
                case "Boolean":
                    return text == "1" || string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase);
                default:
                    return text;
            }
        }

        /// <summary>
        /// A stored lookup "id;#text" compares as its text (or its id with LookupId='TRUE').
        /// </summary>
        private static object Normalize(object stored, bool byId)
        {
            string text = stored as string;
            if (text != null)
            {
                int separator = text.IndexOf(";#", StringComparison.Ordinal);
                if (separator > 0)
                {
                    return byId ? text.Substring(0, separator) : text.Substring(separator + 2);
                }
                return text;
            }
            SPFieldLookupValue lookup = stored as SPFieldLookupValue;
            if (lookup != null)
            {
                return byId ? (object)lookup.LookupId : lookup.LookupValue;
            }
            return stored;
        }

        private static string FieldName(SPList list, XElement fieldRef)
        {
            string id = (string)fieldRef.Attribute("ID");
            if (id != null)
            {
                return list.Fields[new Guid(id)].InternalName;
            }
            string name = (string)fieldRef.Attribute("Name");
            SPField field = list.Fields.Find(name);
            if (field == null)
            {
                throw new SPException("One or more field types are not installed properly. Go to the list settings page to delete these fields.");
            }
            return field.InternalName;
        }

        private static string Text(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Numbers compare as numbers, dates as dates, booleans as booleans, the rest as text (ignoring case).
        /// </summary>
        private static int CompareValues(object a, object b)
        {
            if (a == null || b == null)
            {
                return a == null ? (b == null ? 0 : -1) : 1;
            }
            double x, y;
            if (IsNumber(a, out x) && IsNumber(b, out y))
            {
                return x.CompareTo(y);
            }
            if (a is DateTime || b is DateTime)
            {
                DateTime da, db;
                if (ToDate(a, out da) && ToDate(b, out db))
                {
                    return da.CompareTo(db);
                }
            }
            if (a is bool || b is bool)
            {
                return ToBool(a).CompareTo(ToBool(b));
            }
            return string.Compare(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNumber(object value, out double number)
        {
            if (value is int || value is double || value is long || value is float || value is decimal || value is short || value is uint)
            {
                number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return true;
            }
            return double.TryParse(value as string, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && !(value is DateTime);
        }

        private static bool ToDate(object value, out DateTime date)
        {
            if (value is DateTime)
            {
                date = (DateTime)value;
                return true;
            }
            return DateTime.TryParse(Text(value), CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        private static bool ToBool(object value)
        {
            if (value is bool)
            {
                return (bool)value;
            }
            string text = Text(value);
            return text == "1" || string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Where the next page of a paged query starts.
    /// </summary>
    public partial class SPListItemCollectionPosition
    {
        private readonly string m_pagingInfo;

        public SPListItemCollectionPosition(string pagingInfo)
        {
            m_pagingInfo = pagingInfo ?? "";
        }

        /// <summary>
        /// SharePoint's own paging strings find the next page by the last item's ID (p_ID=...).
        /// This stub writes and reads only a p_Index row offset into the filtered, sorted rows.
        /// </summary>
        internal SPListItemCollectionPosition(int nextIndex)
            : this("Paged=TRUE&p_Index=" + nextIndex.ToString(CultureInfo.InvariantCulture))
        {
        }

        public string PagingInfo
        {
            get { return m_pagingInfo; }
        }

        /// <summary>
        /// A PagingInfo with no p_Index, such as one copied from SharePoint, gives 0 here, so the
        /// query starts again at the first row.
        /// </summary>
        internal int NextIndex
        {
            get
            {
                int index = m_pagingInfo.IndexOf("p_Index=", StringComparison.Ordinal);
                int next;
                if (index < 0)
                {
                    return 0;
                }
                string value = m_pagingInfo.Substring(index + 8);
                int amp = value.IndexOf('&');
                return int.TryParse(amp >= 0 ? value.Substring(0, amp) : value, out next) ? next : 0;
            }
        }
    }
}
