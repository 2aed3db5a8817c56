// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// Base of the application pages under /_layouts/ that anyone may open: gives the site and web of the request.
    /// </summary>
    public partial class UnsecuredLayoutsPageBase : Page
    {
        /// <summary>
        /// The site collection of the request (hides Control.Site, as SharePoint does).
        /// </summary>
        public new SPSite Site
        {
            get { return SPControl.GetContextSite(Context); }
        }

        /// <summary>
        /// The web of the request.
        /// </summary>
        public SPWeb Web
        {
            get { return SPControl.GetContextWeb(Context); }
        }
    }

    /// <summary>
    /// Base of the application pages under /_layouts/ that need rights. The host has no authentication
    /// (every request runs as the site owner), so the stand-in states the rights and checks none.
    /// </summary>
    public partial class LayoutsPageBase : UnsecuredLayoutsPageBase
    {
        /// <summary>
        /// The rights on the web that the page needs.
        /// </summary>
        protected virtual SPBasePermissions RightsRequired
        {
            get { return SPBasePermissions.EmptyMask; }
        }

        /// <summary>
        /// Like RightsRequired, this stub never checks this value; in SharePoint, a page that
        /// returns true here admits only site collection administrators.
        /// </summary>
        protected virtual bool RequireSiteAdministrator
        {
            get { return false; }
        }

        /// <summary>
        /// Where Cancel goes: the "Source" of the query string, else the web's settings page.
        /// </summary>
        protected virtual string PageToRedirectOnCancel
        {
            get
            {
                string source = Request.QueryString["Source"];
                if (!string.IsNullOrEmpty(source))
                {
                    return source;
                }
                return Web.ServerRelativeUrl.TrimEnd('/') + "/_layouts/15/settings.aspx";
            }
        }
    }

    /// <summary>
    /// The master page of dialogs, with an OK button whose Click the page handles.
    /// </summary>
    public partial class DialogMaster : MasterPage
    {
        private System.Web.UI.WebControls.Button m_okButton;

        public System.Web.UI.WebControls.Button OkButton
        {
            get
            {
                if (m_okButton == null)
                {
                    m_okButton = FindControl("RptControls$BtnOK") as System.Web.UI.WebControls.Button
                        ?? FindControl("BtnOK") as System.Web.UI.WebControls.Button;
                    if (m_okButton == null)
                    {
                        m_okButton = new System.Web.UI.WebControls.Button();
                        m_okButton.ID = "BtnOK";
                        m_okButton.Text = "OK";
                        Controls.Add(m_okButton);
                    }
                }
                return m_okButton;
            }
        }
    }
}
