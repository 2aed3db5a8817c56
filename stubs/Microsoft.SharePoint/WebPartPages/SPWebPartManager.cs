// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Web.UI;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>
    /// SharePoint's web part manager. SharePoint derives it from ASP.NET's WebPartManager, which Mono's
    /// System.Web does not have (a class derived from it cannot load there), so the stand-in keeps only
    /// the static helpers the code calls.
    /// </summary>
    public partial class SPWebPartManager
    {
        /// <summary>
        /// Always the browse mode: pages are not designed here. (Mono's System.Web has no WebPartManager or display modes,
        /// so this member only compiles; calling it under Mono fails as the type is missing.)
        /// </summary>
        public System.Web.UI.WebControls.WebParts.WebPartDisplayMode GetDisplayMode()
        {
            return null;
        }

        /// <summary>
        /// A list view web part showing the list through its default view.
        /// </summary>
        public static System.Web.UI.WebControls.WebParts.WebPart CreateWebPartFromList(SPList list)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }
            XsltListViewWebPart part = new XsltListViewWebPart();
            part.ListName = list.ID.ToString("B").ToUpperInvariant();
            part.WebId = list.ParentWeb.ID;
            part.Title = list.Title;
            part.Description = list.Description;
            if (list.DefaultView != null)
            {
                part.ViewGuid = list.DefaultView.ID.ToString("B").ToUpperInvariant();
            }
            return part;
        }
    }

    /// <summary>
    /// The page class of wiki pages; it knows whether the page is shown or edited.
    /// </summary>
    public partial class WikiEditPage : Page
    {
        private SPControlMode m_controlMode = SPControlMode.Display;

        internal SPControlMode ControlMode
        {
            get { return m_controlMode; }
            set { m_controlMode = value; }
        }
    }
}
