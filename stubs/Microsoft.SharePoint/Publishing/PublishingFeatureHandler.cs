// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
// (Microsoft.SharePoint.Publishing.dll's types live in this one stand-in assembly.)
using System;

namespace Microsoft.SharePoint.Publishing
{
    /// <summary>
    /// The receiver of the publishing features in their plainest form. "PublishingSite" (site) activates the hidden
    /// "PublishingResources" it depends on and makes the root web's Style Library, Site Collection Documents and
    /// Site Collection Images; "PublishingWeb" (web) makes the web's Pages, Images and Documents libraries and marks
    /// the web. The ids of the libraries go into the web's AllProperties, where SharePoint keeps them. Page layouts,
    /// master pages, content types and navigation are left out; the image libraries are plain document libraries.
    /// </summary>
    public sealed class PublishingFeatureHandler : SPFeatureReceiver
    {
        private static readonly Guid PublishingResourcesId = new Guid("aebc918d-b20f-4a11-a1db-9ed84d79c87e");
        private const SPListTemplateType PagesLibrary = (SPListTemplateType)850;

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPSite site = properties.Feature.Parent as SPSite;
            if (site != null)
            {
                if (site.Features[PublishingResourcesId] == null)
                {
                    site.Features.Add(PublishingResourcesId);
                }
                SPWeb root = site.RootWeb;
                EnsureLibrary(root, null, "Style Library", "Style Library", SPListTemplateType.DocumentLibrary);
                EnsureLibrary(root, "__SiteColDocumentsListId", "Site Collection Documents", "SiteCollectionDocuments", SPListTemplateType.DocumentLibrary);
                EnsureLibrary(root, "__SiteColImagesListId", "Site Collection Images", "SiteCollectionImages", SPListTemplateType.DocumentLibrary);
                root.Update();
                return;
            }
            SPWeb web = (SPWeb)properties.Feature.Parent;
            EnsureLibrary(web, "__PagesListId", "Pages", "Pages", PagesLibrary);
            EnsureLibrary(web, "__ImagesListId", "Images", "PublishingImages", SPListTemplateType.DocumentLibrary);
            EnsureLibrary(web, "__DocumentsListId", "Documents", "Documents", SPListTemplateType.DocumentLibrary);
            web.AllProperties["__PublishingFeatureActivated"] = "True";
            web.Update();
        }

        /// <summary>
        /// The library at the web-relative URL, made when the web has none, with its id in the property (if named).
        /// </summary>
        private static void EnsureLibrary(SPWeb web, string idProperty, string title, string url, SPListTemplateType templateType)
        {
            SPList library = null;
            foreach (SPList list in web.Lists)
            {
                if (string.Equals(list.WebRelativeUrl, url, StringComparison.OrdinalIgnoreCase))
                {
                    library = list;
                }
            }
            if (library == null)
            {
                library = web.Lists.AddInstance(title, "", url, templateType);
            }
            if (idProperty != null)
            {
                web.AllProperties[idProperty] = library.ID.ToString();
            }
        }
    }
}
