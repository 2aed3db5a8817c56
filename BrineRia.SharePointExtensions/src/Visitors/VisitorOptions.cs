using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Visitors
{
    /// <summary>
    /// Base class with options for visitors.
    /// </summary>
    public abstract class VisitorOptions
    {
        private bool m_incremental;
        private bool m_whatIf;
        private Common.Logging.ILog m_log;

        /// <summary>
        /// The internal constructors keep code outside this assembly from deriving option classes
        /// directly.
        /// </summary>
        internal VisitorOptions()
        {
        }

        /// <summary>
        /// Only Incremental and WhatIf are copied from the parent options.
        /// </summary>
        protected VisitorOptions(VisitorOptions parentOptions)
        {
            if (parentOptions != null)
            {
                this.Incremental = parentOptions.Incremental;
                this.WhatIf = parentOptions.WhatIf;
            }
        }

        public bool Incremental
        {
            get { return m_incremental; }
            set { m_incremental = value; }
        }


        public bool WhatIf
        {
            get { return m_whatIf; }
            set { m_whatIf = value; }
        }

        public Common.Logging.ILog Log
        {
            get { return m_log; }
        }
    }

    /// <summary>
    /// Abstract class for the different options classes of the different visitors.
    /// </summary>
    public abstract class ItemVisitorOptions : VisitorOptions
    {
        private bool m_fetchItem;

        /// <summary>
        /// Only derived classes inside this assembly can be built on this class.
        /// ListItemVisitorOptions supplies the public constructor.
        /// </summary>
        internal ItemVisitorOptions()
        {
        }

        /// <summary>
        /// Use to force  the visitor to fetch the SPListItem.
        /// Some implementations of SPList optimize and return a collection of SPListItems that do not contain data, only the Id.
        /// ata are fetched at the time when a read function is called.
        /// HOWEVER, when this object is disposed, the data become unavailable. Therefore, to allow the items to be used after the
        /// collection has been disposed, all datafields need to be fetched.
        /// When items are returned by queries *without* SPQuery this may result in a "degradation" of performance.
        /// </summary>
        public bool FetchItem
        {
            get { return m_fetchItem; }
            set { m_fetchItem = value; }
        }
    }

    /// <summary>
    /// Options for Item Visitors that handle SharePoint Items.
    /// </summary>
    public class ListItemVisitorOptions : ItemVisitorOptions
    {
        #region Fields
        private string m_listName;
        private string m_viewName;
        /// <summary>
        /// Query, ViewName and Scope are stored as given and are not validated here.
        /// </summary>
        private string m_query;
        private string m_scope;
        #endregion

        public ListItemVisitorOptions()
            : base()
        {
        }

        /// <summary>
        /// May be null; this class applies no check or default.
        /// </summary>
        public string ListName
        {
            get { return m_listName; }
            set { m_listName = value; }
        }

        public string ViewName
        {
            get { return m_viewName; }
            set { m_viewName = value; }
        }

        public string Query
        {
            get { return m_query; }
            set { m_query = value; }
        }

        public string Scope
        {
            get { return m_scope; }
            set { m_scope = value; }
        }
    }

    public class AllListItemVisitorOptions : ListItemVisitorOptions
    {
        /// <summary>
        /// Stored without validation and may be null.
        /// </summary>
        public string Url
        {
            get { return m_url; }
            set { m_url = value; }
        }

        public AllListItemVisitorOptions() :
            base()
        {
            }
        private string m_url;
    }
}
