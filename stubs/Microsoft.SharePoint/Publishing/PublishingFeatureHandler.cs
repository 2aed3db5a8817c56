// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
// (Microsoft.SharePoint.Publishing.dll's types live in this one stand-in assembly.)
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Publishing
{
    /// <summary>
    /// The receiver of the publishing features in their plainest form. "PublishingSite" (site) activates the hidden
    /// "PublishingResources" it depends on and makes the root web's Style Library, Site Collection Documents and
    /// Site Collection Images; "PublishingWeb" (web) makes the web's Pages, Images and Documents libraries and marks
    /// the web. The ids of the libraries go into the web's AllProperties, where SharePoint keeps them. The site gets the
    /// "Page Layout" and "Page" content types, and the Page's children "Article Page" and "Enterprise Wiki Page", with the
    /// few site columns that the code reads; PublishingResources' module puts its page layouts (ArticleLeft.aspx,
    /// EnterpriseWiki.aspx) into the master page gallery, where they get the Page Layout content type, their file name as
    /// title and, as associated content type, Article Page resp. Enterprise Wiki Page; the Pages library gets the three
    /// page content types. The root web gets the Reusable Content list (Reusable HTML and Reusable Text) and the Device
    /// Channels list.
    /// Master pages, other layouts and content types, and navigation are left out; the image libraries are plain
    /// document libraries.
    /// </summary>
    public sealed class PublishingFeatureHandler : SPFeatureReceiver
    {
        private static readonly Guid PublishingResourcesId = new Guid("aebc918d-b20f-4a11-a1db-9ed84d79c87e");
        private const SPListTemplateType PagesLibrary = (SPListTemplateType)850;
        private static readonly SPContentTypeId PageLayoutId = new SPContentTypeId("0x01010007FF3E057FA8AB4AA42FCB67B453FFC100E214EEE741181F4E9F7ACC43278EE811");
        internal static readonly SPContentTypeId PageId = new SPContentTypeId("0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF39");
        private static readonly SPContentTypeId ArticlePageId = new SPContentTypeId(PageId + "00242457EFB8B24247815D688C526CD44D");
        private static readonly SPContentTypeId EnterpriseWikiPageId = new SPContentTypeId(PageId + "004C1F8B46085B4D22B1CDC3DE08CFFB9C");

        private static readonly SPContentTypeId ReusableHtmlId = new SPContentTypeId("0x01002CF74A4DAE39480396EEA7A4BA2BE5FB");
        private static readonly SPContentTypeId ReusableTextId = new SPContentTypeId("0x01004D5A79BAFA4A4576B79C56FF3D0D662D");
        private const string CommentsField = "<Field ID='{9da97a8a-1da5-4a77-98d3-4bc10456e700}' Name='Comments' DisplayName='Description' Type='Note'/>";

        private static readonly string[] PageLayoutFields =
        {
            CommentsField,
            "<Field ID='{b510aac1-bba3-4652-ab70-2d756c29540f}' Name='PublishingAssociatedContentType' DisplayName='Associated Content Type' Type='Text'/>",
            "<Field ID='{d211d750-4fe6-4d92-90e8-eb16dff196c8}' Name='PublishingAssociatedVariations' DisplayName='Variations' Type='Text'/>",
            "<Field ID='{bd51bbe5-9a06-4195-b385-e04fe47a33c8}' Name='AnonymousCacheProfile' DisplayName='Anonymous Cache Profile' Type='Lookup'/>",
            "<Field ID='{9a36d6c6-f7d4-4cce-8923-ad99a44e2f5b}' Name='AuthenticatedCacheProfile' DisplayName='Authenticated Cache Profile' Type='Lookup'/>"
        };

        private static readonly string[] PageFields =
        {
            CommentsField,
            "<Field ID='{aea1a4dd-0f19-417d-8721-95a1d28762ab}' Name='PublishingContact' DisplayName='Contact' Type='User'/>",
            "<Field ID='{51d39414-03dc-4bd0-b777-d3e20cb350f7}' Name='PublishingStartDate' DisplayName='Scheduling Start Date' Type='DateTime'/>",
            "<Field ID='{a990e64f-faa3-49c1-aafa-885fda79de62}' Name='PublishingExpirationDate' DisplayName='Scheduling End Date' Type='DateTime'/>",
            "<Field ID='{0f800910-b30d-4c8f-b011-8189b2297094}' Name='PublishingPageLayout' DisplayName='Page Layout' Type='URL'/>",
            "<Field ID='{f55c4d88-1f2e-4ad9-aaa8-819af4ee7ee8}' Name='PublishingPageContent' DisplayName='Page Content' Type='HTML'/>"
        };

        private static readonly string[] ReusableFields =
        {
            CommentsField,
            "<Field ID='{3a4b7f98-8d14-4800-8bf5-9ad1dd6a82ee}' Name='ContentCategory' DisplayName='Content Category' Type='Text'/>",
            "<Field ID='{e977ed93-da24-4fcc-b77d-ac34eea7288f}' Name='AutomaticUpdate' DisplayName='Automatic Update' Type='Boolean'/>",
            "<Field ID='{32e03f99-6949-466a-a4a6-057c21d4b516}' Name='ShowInRibbon' DisplayName='Show in drop-down menu' Type='Boolean'/>"
        };

        private static readonly string[] DeviceChannelFields =
        {
            "<Field ID='{b5a4e101-ed09-42bb-b6ad-f1ac2d31a8b8}' Name='ChannelAlias' DisplayName='Alias' Type='Text'/>",
            "<Field ID='{5e05a24c-35a3-4ab6-b68f-41a85d1892f9}' Name='ChannelDescription' DisplayName='Description' Type='Note'/>",
            "<Field ID='{0c7cd3aa-a457-41b3-a76c-4ac09841a330}' Name='ChannelIsActive' DisplayName='Active' Type='Boolean'/>",
            "<Field ID='{bc23a71f-2d3a-4b37-91e9-05ffbbf4bb77}' Name='UserAgentSubstrings' DisplayName='Device Inclusion Rules' Type='Note'/>",
            "<Field ID='{f0d93c70-7d82-44c1-8f9c-b51312d30319}' Name='ChannelPriority' DisplayName='Priority' Type='Number'/>"
        };

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPSite site = properties.Feature.Parent as SPSite;
            if (site != null)
            {
                SPWeb root = site.RootWeb;
                EnsureContentType(root, PageLayoutId, "Page Layout", PageLayoutFields);
                EnsureContentType(root, PageId, "Page", PageFields);
                EnsureContentType(root, ArticlePageId, "Article Page", new string[0]);
                EnsureContentType(root, EnterpriseWikiPageId, "Enterprise Wiki Page", new string[0]);
                SPList gallery = root.GetCatalog(SPListTemplateType.MasterPageCatalog);
                EnsureListContentType(gallery, PageLayoutId);
                if (site.Features[PublishingResourcesId] == null)
                {
                    site.Features.Add(PublishingResourcesId);
                }
                foreach (SPFile file in gallery.RootFolder.Files)
                {
                    if (file.Name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
                    {
                        SPListItem layout = file.Item;
                        layout["ContentTypeId"] = gallery.ContentTypes.BestMatch(PageLayoutId).ToString();
                        layout["Title"] = layout["Title"] ?? System.IO.Path.GetFileNameWithoutExtension(file.Name);
                        SPContentType associated = root.ContentTypes[file.Name.StartsWith("ArticleLeft", StringComparison.OrdinalIgnoreCase) ? ArticlePageId : EnterpriseWikiPageId];
                        layout["PublishingAssociatedContentType"] = new SPFieldMultiColumnValue(";#" + associated.Name + ";#" + associated.Id + ";#");
                        layout.Update();
                    }
                }
                EnsureLibrary(root, null, "Style Library", "Style Library", SPListTemplateType.DocumentLibrary);
                EnsureLibrary(root, "__SiteColDocumentsListId", "Site Collection Documents", "SiteCollectionDocuments", SPListTemplateType.DocumentLibrary);
                EnsureLibrary(root, "__SiteColImagesListId", "Site Collection Images", "SiteCollectionImages", SPListTemplateType.DocumentLibrary);
                EnsureContentType(root, ReusableHtmlId, "Reusable HTML", ReusableFields,
                    "<Field ID='{82dd22bf-433e-4260-b26e-5b8360dd9105}' Name='ReusableHtml' DisplayName='Reusable HTML' Type='HTML'/>");
                EnsureContentType(root, ReusableTextId, "Reusable Text", ReusableFields,
                    "<Field ID='{890e9d41-5a0e-4988-87bf-0fb9d80f60df}' Name='ReusableText' DisplayName='Reusable Text' Type='Note'/>");
                SPList reusable = EnsureLibrary(root, null, "Reusable Content", "ReusableContent", SPListTemplateType.GenericList);
                EnsureListContentType(reusable, ReusableHtmlId);
                EnsureListContentType(reusable, ReusableTextId);
                EnsureFields(EnsureLibrary(root, null, "Device Channels", "DeviceChannels", SPListTemplateType.GenericList).Fields, DeviceChannelFields);
                root.Update();
                return;
            }
            SPWeb web = (SPWeb)properties.Feature.Parent;
            SPList pages = EnsureLibrary(web, "__PagesListId", "Pages", "Pages", PagesLibrary);
            EnsureListContentType(pages, PageId);
            EnsureListContentType(pages, ArticlePageId);
            EnsureListContentType(pages, EnterpriseWikiPageId);
            EnsureLibrary(web, "__ImagesListId", "Images", "PublishingImages", SPListTemplateType.DocumentLibrary);
            EnsureLibrary(web, "__DocumentsListId", "Documents", "Documents", SPListTemplateType.DocumentLibrary);
            web.AllProperties["__PublishingFeatureActivated"] = "True";
            web.Update();
        }

        /// <summary>
        /// The library at the web-relative URL, made when the web has none, with its id in the property (if named).
        /// </summary>
        private static SPList EnsureLibrary(SPWeb web, string idProperty, string title, string url, SPListTemplateType templateType)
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
            return library;
        }

        /// <summary>
        /// The site content type with its site columns (each made from its schema when the web has none).
        /// </summary>
        private static void EnsureContentType(SPWeb root, SPContentTypeId id, string name, string[] fieldSchemas, params string[] moreSchemas)
        {
            if (root.ContentTypes[id] != null)
            {
                return;
            }
            SPContentType contentType = new SPContentType(id, root.ContentTypes, name);
            contentType.Group = "Publishing Content Types";
            List<string> schemas = new List<string>(fieldSchemas);
            schemas.AddRange(moreSchemas);
            foreach (Guid fieldId in EnsureFields(root.Fields, schemas))
            {
                contentType.FieldLinks.Add(new SPFieldLink(root.Fields[fieldId]));
            }
            root.ContentTypes.Add(contentType);
        }

        /// <summary>
        /// The fields of the schemas, each made when the collection has none with its id; returns their ids.
        /// </summary>
        private static List<Guid> EnsureFields(SPFieldCollection fields, IEnumerable<string> fieldSchemas)
        {
            List<Guid> ids = new List<Guid>();
            foreach (string schema in fieldSchemas)
            {
                Guid fieldId = new Guid(XElement.Parse(schema).Attribute("ID").Value);
                if (!fields.Contains(fieldId))
                {
                    fields.AddFieldAsXml(schema);
                }
                ids.Add(fieldId);
            }
            return ids;
        }

        /// <summary>
        /// The site content type in the list (where the site has it and the list has not yet).
        /// </summary>
        private static void EnsureListContentType(SPList list, SPContentTypeId id)
        {
            SPContentType siteType = list.ParentWeb.AvailableContentTypes[id];
            if (siteType != null && !list.ContentTypes.BestMatch(id).IsChildOf(id))
            {
                list.ContentTypes.Add(siteType);
            }
        }
    }
}
