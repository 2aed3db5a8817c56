// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A view of a list: its fields and its CAML query text. The stand-in keeps the query; it does not render views.
    /// </summary>
    public sealed partial class SPView
    {
        private readonly Guid m_id = Guid.NewGuid();
        private readonly SPList m_list;
        private string m_title;
        private readonly string m_leaf;
        private readonly SPViewFieldCollection m_viewFields = new SPViewFieldCollection();
        private bool m_defaultView;
        private string m_query = "";
        private readonly SPUserResource m_titleResource = new SPUserResource();

        internal SPView(SPList list, string title, bool defaultView)
        {
            m_list = list;
            m_title = title;
            m_defaultView = defaultView;
            m_viewFields.List = list;
            m_leaf = (title ?? "").Replace(" ", "") + ".aspx";
        }

        public Guid ID
        {
            get { return m_id; }
        }

        public string Title
        {
            get { return m_titleResource.ValueFor(m_list.ParentWeb, m_title); }
            set { m_title = m_titleResource.SetFor(m_list.ParentWeb, value); }
        }

        public SPList ParentList
        {
            get { return m_list; }
        }

        /// <summary>
        /// Making a view the default one makes the list's other views not default.
        /// </summary>
        public bool DefaultView
        {
            get { return m_defaultView; }
            set
            {
                if (value)
                {
                    foreach (SPView view in m_list.Views)
                    {
                        view.m_defaultView = false;
                    }
                }
                m_defaultView = value;
            }
        }

        public SPViewFieldCollection ViewFields
        {
            get { return m_viewFields; }
        }

        /// <summary>
        /// The inner CAML of the view's query (Where, OrderBy).
        /// </summary>
        public string Query
        {
            get { return m_query; }
            set { m_query = value ?? ""; }
        }

        /// <summary>
        /// The view is kept in memory; Update keeps what was set.
        /// </summary>
        public void Update()
        {
        }

        public uint RowLimit { get; set; }

        public bool Paged { get; set; }

        public SPViewScope Scope { get; set; }

        public bool Hidden { get; set; }

        public bool ReadOnlyView { get; set; }

        public bool TabularView { get; set; }

        public bool RequiresClientIntegration { get; set; }

        public bool DefaultViewForContentType { get; set; }

        public SPContentTypeId ContentTypeId { get; set; }

        public string JSLink { get; set; }

        public string ViewData { get; set; }

        public string Xsl { get; set; }

        public string XslLink { get; set; }

        public string ToolbarTemplateName { get; set; }

        public string StyleID { get; set; }

        public string BaseViewID { get; set; }

        /// <summary>
        /// "HTML", "GRID", "CALENDAR", ... as the view's Type attribute.
        /// </summary>
        public string Type { get; set; }

        public SPUserResource TitleResource
        {
            get { return m_titleResource; }
        }

        /// <summary>
        /// Scope "Recursive" or "RecursiveAll" shows the items of sub folders.
        /// </summary>
        public bool IncludeRootFolder
        {
            get { return Scope == SPViewScope.RecursiveAll; }
        }

        /// <summary>
        /// Web-relative URL of the view page: the list's folder (or its Forms folder) and the first title, .aspx.
        /// </summary>
        public string Url
        {
            get { return m_list.RootFolder.Url + (m_list.IsLibrary ? "/Forms/" : "/") + m_leaf; }
        }

        public string ServerRelativeUrl
        {
            get { return m_list.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + Url; }
        }

        /// <summary>
        /// The view as a View element with its attributes, fields and query.
        /// </summary>
        public string SchemaXml
        {
            get
            {
                // This stub writes only these attributes, the optional ones below, and the Query,
                // ViewFields and RowLimit elements. Values set on the view, such as JSLink,
                // XslLink or ToolbarTemplateName, are left out here, though SharePoint's SchemaXml
                // carries them.
                XElement view = new XElement("View",
                    new XAttribute("Name", m_id.ToString("B").ToUpperInvariant()),
                    new XAttribute("DisplayName", m_title ?? ""),
                    new XAttribute("Type", Type ?? "HTML"),
                    new XAttribute("DefaultView", m_defaultView ? "TRUE" : "FALSE"),
                    new XAttribute("Url", ServerRelativeUrl));
                if (BaseViewID != null)
                {
                    view.Add(new XAttribute("BaseViewID", BaseViewID));
                }
                if (Scope != SPViewScope.Default)
                {
                    view.Add(new XAttribute("Scope", Scope.ToString()));
                }
                if (Hidden)
                {
                    view.Add(new XAttribute("Hidden", "TRUE"));
                }
                view.Add(XElement.Parse("<Query>" + m_query + "</Query>"));
                XElement fields = new XElement("ViewFields");
                foreach (string name in m_viewFields)
                {
                    fields.Add(new XElement("FieldRef", new XAttribute("Name", name)));
                }
                view.Add(fields);
                view.Add(new XElement("RowLimit", new XAttribute("Paged", Paged ? "TRUE" : "FALSE"), RowLimit));
                return view.ToString(SaveOptions.DisableFormatting);
            }
        }

        /// <summary>
        /// Takes the settings of a View element: Query, ViewFields, RowLimit, Scope, Type, Hidden, BaseViewID.
        /// </summary>
        public void SetViewXml(string viewXml)
        {
            // This stub reads only Query, ViewFields and RowLimit, plus the Scope, Type,
            // BaseViewID, Hidden and DisplayName attributes. Other parts of the View element, such
            // as Aggregations or Toolbar, are dropped, whereas SharePoint applies the whole
            // schema.
            XElement view = XElement.Parse(viewXml);
            XElement query = view.Element("Query");
            if (query != null)
            {
                m_query = string.Concat(query.Nodes());
            }
            XElement fields = view.Element("ViewFields");
            if (fields != null)
            {
                m_viewFields.DeleteAll();
                foreach (XElement field in fields.Elements("FieldRef"))
                {
                    m_viewFields.Add((string)field.Attribute("Name"));
                }
            }
            XElement rowLimit = view.Element("RowLimit");
            if (rowLimit != null)
            {
                RowLimit = uint.Parse(rowLimit.Value.Trim());
                Paged = string.Equals((string)rowLimit.Attribute("Paged"), "TRUE", StringComparison.OrdinalIgnoreCase);
            }
            SPViewScope scope;
            string scopeText = (string)view.Attribute("Scope");
            if (scopeText != null && Enum.TryParse(scopeText, true, out scope))
            {
                Scope = scope;
            }
            Type = (string)view.Attribute("Type") ?? Type;
            BaseViewID = (string)view.Attribute("BaseViewID") ?? BaseViewID;
            Hidden = string.Equals((string)view.Attribute("Hidden"), "TRUE", StringComparison.OrdinalIgnoreCase);
            string title = (string)view.Attribute("DisplayName");
            if (title != null)
            {
                m_title = title;
            }
        }
    }

    /// <summary>
    /// The views of a list.
    /// </summary>
    public sealed partial class SPViewCollection : IEnumerable<SPView>
    {
        private readonly SPList m_list;
        private readonly List<SPView> m_views = new List<SPView>();

        internal SPViewCollection(SPList list)
        {
            m_list = list;
        }

        /// <summary>
        /// Kinds of views (numbers as SharePoint's).
        /// </summary>
        public enum SPViewType
        {
            None = 0,
            Html = 1,
            Grid = 2048,
            Calendar = 524288,
            Recurrence = 8193,
            Chart = 131072,
            Gantt = 67108864
        }

        internal SPView Add(string title, bool defaultView)
        {
            SPView view = new SPView(m_list, title, defaultView);
            view.Type = "HTML";
            view.RowLimit = 30;
            view.Paged = true;
            m_views.Add(view);
            m_list.ProvisionViewPage(view);
            return view;
        }

        /// <summary>
        /// Adds a view with the fields, the CAML query and the row limit.
        /// </summary>
        public SPView Add(string strViewName, StringCollection strCollViewFields, string strQuery, uint iRowLimit, bool bPaged, bool bMakeViewDefault)
        {
            return Add(strViewName, strCollViewFields, strQuery, iRowLimit, bPaged, bMakeViewDefault, SPViewType.Html, false);
        }

        /// <summary>
        /// The bPersonalView argument is ignored in this stub, so every view made here is public.
        /// In SharePoint, true makes a personal view of the current user.
        /// </summary>
        public SPView Add(string strViewName, StringCollection strCollViewFields, string strQuery, uint iRowLimit, bool bPaged, bool bMakeViewDefault, SPViewType type, bool bPersonalView)
        {
            foreach (string field in strCollViewFields ?? new StringCollection())
            {
                if (!m_list.Fields.ContainsField(field))
                {
                    throw new ArgumentException("Field '" + field + "' does not exist in the list.", "strCollViewFields");
                }
            }
            SPView view = Add(strViewName, false);
            if (strCollViewFields != null)
            {
                view.ViewFields.DeleteAll();
                foreach (string field in strCollViewFields)
                {
                    view.ViewFields.Add(field);
                }
            }
            view.Query = strQuery;
            view.RowLimit = iRowLimit;
            view.Paged = bPaged;
            view.Type = type.ToString().ToUpperInvariant();
            if (bMakeViewDefault || DefaultView == null)
            {
                view.DefaultView = true;
            }
            return view;
        }

        internal SPView DefaultView
        {
            get { return m_views.Find(delegate(SPView v) { return v.DefaultView; }); }
        }

        public SPView this[int index]
        {
            get { return m_views[index]; }
        }

        /// <summary>
        /// The view with the id; throws ArgumentException when there is none.
        /// </summary>
        public SPView this[Guid guid]
        {
            get
            {
                SPView view = m_views.Find(delegate(SPView v) { return v.ID == guid; });
                if (view == null)
                {
                    throw new ArgumentException("Value does not fall within the expected range.");
                }
                return view;
            }
        }

        /// <summary>
        /// The view with the title; throws ArgumentException when there is none.
        /// </summary>
        public SPView this[string strDisplayName]
        {
            get
            {
                SPView view = m_views.Find(delegate(SPView v) { return string.Equals(v.Title, strDisplayName, StringComparison.OrdinalIgnoreCase); });
                if (view == null)
                {
                    throw new ArgumentException("Value does not fall within the expected range.");
                }
                return view;
            }
        }

        public void Delete(Guid viewId)
        {
            m_list.DeleteViewPage(this[viewId]);
            m_views.Remove(this[viewId]);
        }

        public int Count
        {
            get { return m_views.Count; }
        }

        public IEnumerator<SPView> GetEnumerator()
        {
            return m_views.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The internal names of the fields a view shows.
    /// </summary>
    public sealed partial class SPViewFieldCollection : IEnumerable
    {
        private readonly List<string> m_names = new List<string>();

        public void Add(SPField field)
        {
            Add(field.InternalName);
        }

        /// <summary>
        /// Adds the field; throws ArgumentException when the list has no field of the name.
        /// </summary>
        public void Add(string strField)
        {
            if (List != null && !List.Fields.ContainsField(strField))
            {
                throw new ArgumentException("Field '" + strField + "' does not exist in the list.", "strField");
            }
            if (!m_names.Contains(strField))
            {
                m_names.Add(strField);
            }
        }

        public bool Exists(string strName)
        {
            return m_names.Contains(strName);
        }

        public string this[int index]
        {
            get { return m_names[index]; }
        }

        public void Delete(string strField)
        {
            m_names.Remove(strField);
        }

        public void Delete(SPField field)
        {
            m_names.Remove(field.InternalName);
        }

        public void DeleteAll()
        {
            m_names.Clear();
        }

        /// <summary>
        /// Moves the field to the position; throws ArgumentException when the view does not show it.
        /// </summary>
        public void MoveFieldTo(string strField, int iIndex)
        {
            if (!m_names.Remove(strField))
            {
                throw new ArgumentException("Value does not fall within the expected range.");
            }
            m_names.Insert(Math.Max(0, Math.Min(iIndex, m_names.Count)), strField);
        }

        public StringCollection ToStringCollection()
        {
            StringCollection names = new StringCollection();
            names.AddRange(m_names.ToArray());
            return names;
        }

        public int Count
        {
            get { return m_names.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_names.GetEnumerator();
        }
    }
}
