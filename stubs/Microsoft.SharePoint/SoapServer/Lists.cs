// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Globalization;
using System.Web.Services;
using System.Xml;

namespace Microsoft.SharePoint.SoapServer
{
    /// <summary>
    /// SharePoint's Lists web service (/_vti_bin/Lists.asmx) on the web of the request, as a plain stand-in:
    /// GetListItems only.
    /// </summary>
    [WebService(Namespace = Lists.SoapNamespace)]
    public class Lists : WebService
    {
        internal const string SoapNamespace = "http://schemas.microsoft.com/sharepoint/soap/";

        /// <summary>
        /// The items of the list (title or id) that the view (id; the default view when empty) and the query's Where
        /// select, as a rowset: rs:data with a z:row for each item, its values in ows_ attributes (ows_LinkFilename is
        /// the name of a document).
        /// </summary>
        [WebMethod]
        public XmlNode GetListItems(string listName, string viewName, XmlNode query, XmlNode viewFields, string rowLimit, XmlNode queryOptions, string webID)
        {
            SPList list = FindList(SPContext.Current.Web, listName);
            SPQuery spQuery = new SPQuery(string.IsNullOrEmpty(viewName) ? list.DefaultView : list.Views[new Guid(viewName)]);
            if (query != null)
            {
                spQuery.Query = query.InnerXml;
            }
            if (!string.IsNullOrEmpty(rowLimit))
            {
                spQuery.RowLimit = uint.Parse(rowLimit, CultureInfo.InvariantCulture);
            }
            SPListItemCollection items = list.GetItems(spQuery);

            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("listitems", SoapNamespace);
            document.AppendChild(root);
            XmlElement data = document.CreateElement("rs", "data", "urn:schemas-microsoft-com:rowset");
            data.SetAttribute("ItemCount", items.Count.ToString(CultureInfo.InvariantCulture));
            root.AppendChild(data);
            foreach (SPListItem item in items)
            {
                XmlElement row = document.CreateElement("z", "row", "#RowsetSchema");
                foreach (SPField field in list.Fields)
                {
                    object value = item[field.Id];
                    if (value != null)
                    {
                        row.SetAttribute("ows_" + field.InternalName, value is DateTime
                            ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture));
                    }
                }
                if (item.File != null)
                {
                    row.SetAttribute("ows_LinkFilename", item.File.Name);
                }
                data.AppendChild(row);
            }
            return root;
        }

        internal static SPList FindList(SPWeb web, string listName)
        {
            Guid id;
            SPList list = Guid.TryParse(listName, out id) ? web.Lists[id] : web.Lists.TryGetList(listName);
            if (list == null)
            {
                throw new SPException("List does not exist.");
            }
            return list;
        }
    }
}
