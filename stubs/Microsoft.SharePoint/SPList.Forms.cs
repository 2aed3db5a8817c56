// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
namespace Microsoft.SharePoint
{
    /// <summary>
    /// The form pages of a list are files, as SharePoint provisions them with the list: in a library's
    /// Forms folder, else in the list's root folder; they are no items. Their page content is not rendered here.
    /// </summary>
    public partial class SPList
    {
        internal void ProvisionForms()
        {
            foreach (SPForm form in Forms)
            {
                ProvisionPage(form.Url, @"pages\form.aspx");
            }
            ProvisionViewPages();
        }

        /// <summary>
        /// The page file of a form or view (uncustomized, ghosted from the setup path), unless it is there.
        /// </summary>
        private void ProvisionPage(string url, string setupPath)
        {
            SPFolder folder = IsLibrary ? RootFolder.AddSubFolder("Forms") : RootFolder;
            string name = SPFileCollection.LeafName(url);
            if (folder.FindFile(name) == null)
            {
                SPFile file = new SPFile(m_parentWeb, folder, name, true);
                file.SetProvisionedContent(new byte[0], true);
                file.Properties["vti_setuppath"] = setupPath;
                folder.FileList.Add(file);
            }
        }

        /// <summary>
        /// Form URLs that were set below a moved folder move with it.
        /// </summary>
        private void MoveFormUrls(string oldUrl, string newUrl)
        {
            m_defaultDisplayFormUrl = Rebase(m_defaultDisplayFormUrl, oldUrl, newUrl);
            m_defaultEditFormUrl = Rebase(m_defaultEditFormUrl, oldUrl, newUrl);
            m_defaultNewFormUrl = Rebase(m_defaultNewFormUrl, oldUrl, newUrl);
        }

        private static string Rebase(string url, string oldUrl, string newUrl)
        {
            return url != null && url.StartsWith(oldUrl + "/", System.StringComparison.OrdinalIgnoreCase) ? newUrl + url.Substring(oldUrl.Length) : url;
        }
    }
}
