/*
 * Property page that edits the root folder property bag of a list in the current web. On the first
 * request, the list name comes from the "list" query string parameter and is kept in view state,
 * so postbacks reach the same list. The list and its root folder are then resolved lazily and
 * cached. PropertyPage loads and saves through the folder's properties, and saving calls the
 * folder's Update.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.PropertyAdmin
{
    public class ListPropertyPage : PropertyPage
    {
        /// <summary>
        /// Cached for this page instance; stays null when ListName is null or no list is found.
        /// </summary>
        private SPList m_list;
        /// <summary>
        /// Stays null whenever no list resolves.
        /// </summary>
        private SPFolder m_folder;
        protected override SPBasePermissions RightsRequired
        {
            // Users need the ManageLists permission to use this page.
            get { return SPBasePermissions.ManageLists; }
        }
        #region List/Folder Properties
        /// <summary>
        /// Gets or sets the name of the list.
        /// </summary>
        /// <value>The name of the list.</value>
        public string ListName
        {
            get
            {
                // View state keeps the name across postbacks, when the query string is not read
                // again. An empty stored name reads as null.
                string list = (string)ViewState["List"];
                if (!string.IsNullOrEmpty(list))
                {
                    return list;
                }
                return null;
            }
            set
            {
                ViewState["List"] = value;
            }
        }
        public string ListTitle
        {
            get
            {
                // Returns an empty title when no list resolves.
                SPList list = GetList();
                if (list == null)
                    return string.Empty;
                return list.Title;
            }
        }

        protected override object GetProperties()
        {
            SPFolder f = GetFolder();
            if (f == null)
                return null;
            return f.Properties;
        }
        /// <summary>
        /// Persists the edits that SaveProperties made to the folder's properties. Does nothing
        /// when no list resolves.
        /// </summary>
        protected override void SetProperties(object props)
        {
            SPFolder f = GetFolder();
            if (f == null)
                return;
            f.Update();
        }

        private SPList GetList()
        {
            // Resolves at most once per page instance, and only when a list name is known.
            if (m_list == null && ListName != null)
            {
                SPWeb web = SPContext.Current.Web;
                m_list = SharePointUtility.GetList(web, this.ListName);
            }
            return m_list;
        }

        private SPFolder GetFolder()
        {
            if (m_folder != null)
            {
                return m_folder;
            }
            SPList list = GetList();
            if (list != null)
            {
                m_folder = list.RootFolder;
            }
            return m_folder;
        }

        /// <summary>
        /// Attached before PropertyPage's Load handler, so ListName is set before the base handler
        /// data-binds and before OnLoadComplete loads the properties.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            // Only the first request reads the query string; postbacks rely on the view-state
            // copy.
            if (!Page.IsPostBack)
            {
                this.ListName = GetCurrentListName();
            }
        }
        private string GetCurrentListName()
        {
            string list = Request.QueryString["list"];
            // An empty parameter is turned into null, so GetList skips the lookup.
            if (string.IsNullOrEmpty(list))
                list = null;
            return list;
        }

        #endregion


        #region Web Form Designer generated code
        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Load += new EventHandler(this.Page_Load);
        }
        #endregion
    }
}
