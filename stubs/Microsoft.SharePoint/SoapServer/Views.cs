// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System.Web.Services;
using System.Xml;

namespace Microsoft.SharePoint.SoapServer
{
    /// <summary>
    /// SharePoint's Views web service (/_vti_bin/Views.asmx) on the web of the request, as a plain stand-in:
    /// GetViewCollection only.
    /// </summary>
    [WebService(Namespace = Lists.SoapNamespace)]
    public class Views : WebService
    {
        /// <summary>
        /// The views of the list (title or id): a View element for each, with its id (Name), DisplayName and Url.
        /// </summary>
        [WebMethod]
        public XmlNode GetViewCollection(string listName)
        {
            SPList list = Lists.FindList(SPContext.Current.Web, listName);
            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("Views", Lists.SoapNamespace);
            document.AppendChild(root);
            foreach (SPView view in list.Views)
            {
                // Only Name, DisplayName, Url and DefaultView are written; SharePoint's View
                // elements also carry Type, Level and BaseViewID.
                XmlElement element = document.CreateElement("View", Lists.SoapNamespace);
                element.SetAttribute("Name", view.ID.ToString("B").ToUpperInvariant());
                element.SetAttribute("DisplayName", view.Title);
                element.SetAttribute("Url", view.Url);
                if (view.DefaultView)
                {
                    element.SetAttribute("DefaultView", "TRUE");
                }
                root.AppendChild(element);
            }
            return root;
        }
    }
}
