/*
 * Property page that edits the local farm's property bag. PropertyPage's load and save logic works
 * directly on SPFarm.Local.Properties, and saving persists the changes with a farm update.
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
    public class FarmPropertyPage : PropertyPage
    {
        /// <summary>
        /// The farm is cached for the lifetime of this page instance after the first lookup.
        /// </summary>
        private SPFarm m_farm;

        protected SPFarm Farm
        {
            get
            {
                if (m_farm != null)
                {
                    return m_farm;
                }

                Guid webAppId = Guid.Empty;
                try
                {
                    // Any failure while reading the local farm is rethrown as an
                    // ApplicationException, with the original exception kept as the inner
                    // exception.
                    m_farm = SPFarm.Local;
                }
                catch (Exception exc)
                {
                    throw new ApplicationException(string.Format("Could not an web application {0}", webAppId), exc);
                }

                return m_farm;
            }
        }
        protected override object GetProperties()
        {
            // Returns the farm's live property bag, so SaveProperties edits it in place before
            // SetProperties runs.
            return this.Farm.Properties;
        }
        protected override void SetProperties(object props)
        {
            // The props argument is the same bag returned above, so updating the farm object is
            // what persists the edits.
            this.Farm.Update();
        }

        protected override string DefaultRedirectPage
        {
            // When no NextUsing field is posted, the user goes back to the page LayoutsPageBase
            // uses for cancel.
            get { return this.PageToRedirectOnCancel; }
        }

        #region Web Form Designer generated code

        private void Page_Load(object sender, System.EventArgs e)
        {

        }
        #endregion

        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            // InitializeComponent runs before base.OnInit, so this empty Load handler is attached
            // ahead of PropertyPage's own Load and Error handlers.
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
    }
}
