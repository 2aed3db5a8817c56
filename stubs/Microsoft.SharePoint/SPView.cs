// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A view of a list: its fields and its CAML query text. The stand-in keeps the query; it does not render views.
    /// </summary>
    public sealed partial class SPView
    {
        private readonly Guid m_id = Guid.NewGuid();
        private readonly SPList m_list;
        private readonly string m_title;
        private readonly SPViewFieldCollection m_viewFields = new SPViewFieldCollection();
        private bool m_defaultView;
        private string m_query = "";

        internal SPView(SPList list, string title, bool defaultView)
        {
            m_list = list;
            m_title = title;
            m_defaultView = defaultView;
        }

        public Guid ID
        {
            get { return m_id; }
        }

        public string Title
        {
            get { return m_title; }
        }

        public SPList ParentList
        {
            get { return m_list; }
        }

        public bool DefaultView
        {
            get { return m_defaultView; }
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

        internal SPView Add(string title, bool defaultView)
        {
            SPView view = new SPView(m_list, title, defaultView);
            m_views.Add(view);
            return view;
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

        public void Add(string strField)
        {
            if (!m_names.Contains(strField))
            {
                m_names.Add(strField);
            }
        }

        public bool Exists(string strName)
        {
            return m_names.Contains(strName);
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
