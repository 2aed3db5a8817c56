/*
 * Reads publishing flags and well-known list IDs from a SharePoint web's property bag, looks up
 * page layouts in the root web's master page catalog, and creates publishing pages from those
 * layouts. Each list getter resolves a GUID stored as a web property and returns null or
 * Guid.Empty when the property is missing or cannot be parsed. Page layouts are fetched with a
 * CAML query built by QueryBuilderHelper, wrapped as PageLayout snapshots, and stored on the
 * top-level SetupContext. CreatePublishingPage writes a fixed redirection-page body into a folder,
 * then fills in the item's content type, field defaults and layout link, and saves it. The page
 * body bytes are built once into the static pageAsBytes buffer and then shared.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
	/// <summary>
	/// Stateless apart from the lazily built page buffer; all members are static helpers over
	/// SharePoint objects passed in by the caller.
	/// </summary>
	internal static class PublishingUtility
	{
		/// <summary>
		/// Feature key checked in the site's feature collection; a present entry is what
		/// IsPublishingSite treats as a publishing site.
		/// </summary>
		private static readonly Guid PublishingResources = new Guid("AEBC918D-B20F-4a11-A1DB-9ED84D79C87E");
		/// <summary>
		/// Filled on the first GeneratePageStreamAsBytes call, after which every caller and every
		/// new page gets this same array, so it must not be modified.
		/// </summary>
		private static Byte[] pageAsBytes;
		/// <summary>
		/// Root content type for page layouts; it is both the query filter in the layout lookups
		/// and the value exposed as ContentTypeIds.PageLayout.
		/// </summary>
		private static SPContentTypeId PageLayoutContentType = new SPContentTypeId("0x01010007FF3E057FA8AB4AA42FCB67B453FFC100E214EEE741181F4E9F7ACC43278EE811");
		/// <summary>
		/// Written as the whole body of each new publishing page; the page inherits the redirection
		/// page class and references the layout and master through tokens.
		/// </summary>
		private static string templateRedirectionPageMarkup = "<%@ Page Inherits=\"Microsoft.SharePoint.Publishing.TemplateRedirectionPage,Microsoft.SharePoint.Publishing,Version=15.0.0.0,Culture=neutral,PublicKeyToken=71e9bce111e9429c\" %> <%@ Reference VirtualPath=\"~TemplatePageUrl\" %> <%@ Reference VirtualPath=\"~masterurl/custom.master\" %>";

		/// <summary>
		/// Any exception raised while reading the site's feature collection is swallowed, so the
		/// answer is false rather than an error.
		/// </summary>
		internal static Boolean IsPublishingSite(SPSite site)
		{
			var result = false;
			try
			{
				result = !(site.Features[PublishingResources] == null);
			}
			catch (Exception)
			{
			}
			return result;
		}

		internal static Boolean IsPublishingWeb(SPWeb web)
		{
			// Reads the flag from the web's property bag; a missing key or an uncastable value
			// gives false.
			return GetBooleanProperty(web.AllProperties, "__PublishingFeatureActivated", false);
		}

		internal static Boolean IsPublishingPage(SPListItem item)
		{
			// True when the item's content type descends from the publishing page content type in
			// ContentTypeIds.Page.
			return ItemUtility.GetContentTypeId(item).IsChildOf(ContentTypeIds.Page);
		}

		internal static Boolean IsPagesList(SPList list)
		{
			var id = PublishingUtility.GetPagesListId(list.ParentWeb);
			// The Empty check keeps a web with no pages-list property from ever matching a list.
			return id != Guid.Empty && list.ID == id;
		}

		/// <summary>
		/// Returns null when the web has no usable pages-list ID; the lookup goes only through the
		/// ID stored in the web properties, never by title or URL.
		/// </summary>
		internal static SPList GetPagesList(SPWeb web)
		{
			SPList pagesList = null;
			Guid pagesListId = GetPagesListId(web);
			if (pagesListId != Guid.Empty)
			{
				pagesList = web.Lists[pagesListId];
			}
			return pagesList;
		}

		internal static SPList GetImagesList(SPWeb web)
		{
			SPList imagesList = null;
			Guid imagesListId = GetImagesListId(web);
			if (imagesListId != Guid.Empty)
			{
				imagesList = web.Lists[imagesListId];
			}
			return imagesList;
		}

		internal static SPList GetDocumentsList(SPWeb web)
		{
			SPList documentsList = null;
			Guid documentsListId = GetDocumentsListId(web);
			if (documentsListId != Guid.Empty)
			{
				documentsList = web.Lists[documentsListId];
			}
			return documentsList;
		}

		internal static SPList GetSiteCollectionImagesList(SPWeb web)
		{
			// Site-collection libraries are only resolved on the root web; any subweb gets null
			// without its properties being read.
			if (!web.IsRootWeb)
				return null;
			SPList imagesList = null;
			Guid imagesListId = GetSiteCollectionImagesListId(web);
			if (imagesListId != Guid.Empty)
			{
				imagesList = web.Lists[imagesListId];
			}
			return imagesList;
		}

		internal static SPList GetSiteCollectionDocumentsList(SPWeb web)
		{
			if (!web.IsRootWeb)
				return null;
			SPList documentsList = null;
			Guid documentsListId = GetSiteCollectionDocumentsListId(web);
			if (documentsListId != Guid.Empty)
			{
				documentsList = web.Lists[documentsListId];
			}
			return documentsList;
		}

		internal static Guid GetPagesListId(SPWeb web)
		{
			return GetGuidProperty(web.AllProperties, "__PagesListId", Guid.Empty);
		}

		internal static Guid GetDocumentsListId(SPWeb web)
		{
			return GetGuidProperty(web.AllProperties, "__DocumentsListId", Guid.Empty);
		}

		internal static Guid GetImagesListId(SPWeb web)
		{
			return GetGuidProperty(web.AllProperties, "__ImagesListId", Guid.Empty);
		}

		internal static Guid GetSiteCollectionDocumentsListId(SPWeb web)
		{
			return GetGuidProperty(web.AllProperties, "__SiteColDocumentsListId", Guid.Empty);
		}

		internal static Guid GetSiteCollectionImagesListId(SPWeb web)
		{
			return GetGuidProperty(web.AllProperties, "__SiteColImagesListId", Guid.Empty);
		}

		internal static Guid GetPublishedLinksListId(SPWeb web)
		{
			return GetGuidProperty(web.AllProperties, "_PublishedLinksListId", Guid.Empty);
		}

		/// <summary>
		/// Null or empty input gives Pages; anything else goes to a case-insensitive Enum.Parse, so
		/// "images" gives Images and "3" gives SiteCollectionImages, while an unknown name throws
		/// ArgumentException.
		/// </summary>
		internal static PublishingListType ParsePublishingListType(String listType)
		{
			var result = PublishingListType.Pages;
			if (!string.IsNullOrEmpty(listType))
			{
				result = (PublishingListType) Enum.Parse(typeof (PublishingListType), listType, true);
			}
			return result;
		}

		/// <summary>
		/// Parses the name the same way as ParsePublishingListType and hands the enum value to the
		/// overload below.
		/// </summary>
		internal static Guid GetPublishingListId(SPWeb web, String listType)
		{
			var type = PublishingListType.Pages;
			if (!string.IsNullOrEmpty(listType))
			{
				type = (PublishingListType) Enum.Parse(typeof (PublishingListType), listType, true);
			}
			return GetPublishingListId(web, type);
		}

		internal static Guid GetPublishingListId(SPWeb web, PublishingListType listType)
		{
			var result = Guid.Empty;
			// RelationshipList has no case here, so it falls to default and throws, as does any
			// integer outside the named values.
			switch (listType)
			{
				case PublishingListType.Pages:
					result = GetPagesListId(web);
					break;
				case PublishingListType.Documents:
					result = GetDocumentsListId(web);
					break;
				case PublishingListType.Images:
					result = GetImagesListId(web);
					break;
				case PublishingListType.SiteCollectionImages:
					result = GetSiteCollectionImagesListId(web);
					break;
				case PublishingListType.SiteCollectionDocuments:
					result = GetSiteCollectionDocumentsListId(web);
					break;
				case PublishingListType.PublishedLinks:
					result = GetPublishedLinksListId(web);
					break;
				default:
					throw new ArgumentException("Invalid publishing list type");
			}
			return result;
		}

		/// <summary>
		/// Resolves the list at the root web URL plus "Relationships List"; the three caught
		/// exception types all mean not found and give null, while any other exception propagates.
		/// </summary>
		internal static SPList GetRelationshipList(SPWeb rootWeb)
		{
			SPList list = null;
			var relatioshipListUrl = "Relationships List";
			try
			{
				list = rootWeb.GetList(SPUrlUtility.CombineUrl(rootWeb.ServerRelativeUrl, relatioshipListUrl));
			}
			catch ( ArgumentException )
			{
				list = null;
			}
			catch ( SPException )
			{
				list = null;
			}
			catch ( FileNotFoundException )
			{
				list = null;
			} 
			return list;
		}

		/// <summary>
		/// Loads every layout including obsolete ones on each call, then picks one by name or
		/// title.
		/// </summary>
		internal static PageLayout GetPageLayout(SPSite site, string layoutName)
		{
			var pageLayouts = GetPageLayouts(site, false);
			return GetPageLayout(pageLayouts, layoutName);
		}

		internal static PageLayout GetPageLayout(List<PageLayout> pageLayouts, string layoutName)
		{
			// Returns the first layout whose file name without extension or whose title equals
			// layoutName ignoring case, so "articleleft" matches ArticleLeft.aspx; null when none
			// match.
			return pageLayouts.Find((pl) => { return string.Equals(pl.Name, layoutName, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(pl.Title, layoutName, StringComparison.OrdinalIgnoreCase); });
		}

		internal static List<PageLayout> GetPageLayouts(SetupContext ctx)
		{
			// The list is kept on the outermost context under "__PAGELAYOUTS", with a factory
			// lambda that logs and then loads the site's layouts, obsolete ones included.
			var pageLayouts = ctx.GetTopContext().GetValue("__PAGELAYOUTS", () =>
			{
				ctx.Log.Debug($"Getting pagelayouts from site {ctx.Site.ServerRelativeUrl} ...");
				return GetPageLayouts(ctx.Site, false);
			});
			return pageLayouts;
		}

		internal static List<PageLayout> GetPageLayouts(SPSite site, Boolean excludeObsolete)
		{
			var pageLayouts = new List<PageLayout>();
			var listItems = GetPageLayoutItems(site, excludeObsolete);
			foreach (SPListItem layoutItem in listItems)
			{
				var uiPageLayout = PageLayout.Create(layoutItem);
				if (uiPageLayout != null)
				{
					pageLayouts.Add(uiPageLayout);
				}
			}
			return pageLayouts;
		}

		#region Private helper classes

		/// <summary>
		/// Snapshot of one layout item's values taken at creation time; instances come only from
		/// Create because the constructor is private.
		/// </summary>
		public sealed class PageLayout
		{
			private PageLayout()
			{
			}

			/// <summary>
			/// Copies URL, name, title and description from the item, then resolves the associated
			/// content type, the two cache profile IDs and the variation labels.
			/// </summary>
			internal static PageLayout Create(SPListItem listItem)
			{
   				var pageLayout = new PageLayout();
				pageLayout.ServerRelativeUrl = listItem.File.ServerRelativeUrl;
				pageLayout.Name = System.IO.Path.GetFileNameWithoutExtension(listItem.Name);
				pageLayout.Title = (String) listItem[FieldIds.Title];
				pageLayout.Description = (String) listItem[FieldIds.Description];
				// Starts from the publishing page content type and is replaced only when the item
				// carries a non-empty associated content type value.
				var associatedContentTypeId = PageLayout.DefaultAssociatedContentTypeId;
				var assocatedCTMultiValue =
					(SPFieldMultiColumnValue)listItem[FieldIds.AssociatedContentType];
				if( assocatedCTMultiValue != null )
				{
					// The second sub-value of the multi-column field is taken as the content type
					// ID string.
					var fieldStringValue = assocatedCTMultiValue[1];
					if( !String.IsNullOrEmpty(fieldStringValue))
						associatedContentTypeId = new SPContentTypeId(fieldStringValue);
				}
				pageLayout.AssociatedContentTypeId = associatedContentTypeId;
				var availableContentTypes = listItem.Web.AvailableContentTypes;
				// Looked up among the content types available to the item's web, using the ID
				// chosen above.
				pageLayout.AssociatedContentType = availableContentTypes[pageLayout.AssociatedContentTypeId];
				// The raw field text is parsed as a lookup value and only its LookupId is kept;
				// the same is done for the authenticated profile below.
				var anonymousCacheProfileFieldValue = new SPFieldLookupValue(listItem[FieldIds.AnonymousCacheProfile] as string);
                pageLayout.AnonymousCacheProfileId = anonymousCacheProfileFieldValue.LookupId;
                var authenticatedCacheProfileFieldValue = new SPFieldLookupValue(listItem[FieldIds.AuthenticatedCacheProfile] as string);
                pageLayout.AuthenticatedCacheProfileId = authenticatedCacheProfileFieldValue.LookupId;
				pageLayout.AssociatedVariations = ParseAssociatedVariations(listItem);
				return pageLayout;
			}

			public String ServerRelativeUrl { get; private set; }
			public String Name { get; private set; }
			public SPContentType AssociatedContentType { get; private set; }
			internal SPContentTypeId AssociatedContentTypeId { get; private set; }
			internal static SPContentTypeId DefaultAssociatedContentTypeId 
			{ 
				get
				{
					return ContentTypeIds.Page;
				}
			}
			internal string[] AssociatedVariations { get; private set; }

			/// <summary>
			/// Splits the stored text on commas and trims each entry, so "en-US, fr-FR" gives
			/// ["en-US", "fr-FR"]; null or empty gives an empty array, and "a,,b" keeps an empty
			/// middle entry.
			/// </summary>
			private static string[] ParseAssociatedVariations(SPListItem ListItem)
			{
				var rawValue = (string)ListItem[FieldIds.AssociatedVariations];
				string[] result;
				if (String.IsNullOrEmpty(rawValue))
					result = new String[0];
				else
				{
                    result = rawValue.Split(',');
                    for (int i = 0; i < result.Length; i++)
                        result[i] = result[i].Trim();
				}
				
				return result;
			}
            public int AnonymousCacheProfileId { get; private set; }
            public int AuthenticatedCacheProfileId { get; private set; }
			public String Description { get; private set; }
			public String Title { get; private set; }
			/// <summary>
			/// For example, Name "ArticleLeft" and Title "Article page" give "PageLayout
			/// ArticleLeft [Article page]".
			/// </summary>
			public override string ToString()
			{
				return String.Format("PageLayout {0} [{1}]", Name, Title);
			}
		}

		/// <summary>
		/// Every getter builds a new SPContentTypeId on each access, except PageLayout, which
		/// returns the shared static value.
		/// </summary>
		public static class ContentTypeIds
		{
			public static SPContentTypeId Page
			{
				get
				{
					return new SPContentTypeId("0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF39");
				}
			}

			public static SPContentTypeId PageLayout
			{
				get
				{
					return PublishingUtility.PageLayoutContentType;
				}
			}

			public static SPContentTypeId ReusableContentHtml
			{
				get
				{
					return new SPContentTypeId("0x01002CF74A4DAE39480396EEA7A4BA2BE5FB");
				}
			}

			public static SPContentTypeId ReusableContentText
			{
				get
				{
					return new SPContentTypeId("0x01004D5A79BAFA4A4576B79C56FF3D0D662D");
				}
			}
		}

		/// <summary>
		/// Field GUIDs used to index list items in this class; Title and Description map onto
		/// built-in fields rather than fixed GUIDs.
		/// </summary>
		public static class FieldIds
		{
			public static Guid PublishingPageContentField
			{
				get
				{
					return new Guid("F55C4D88-1F2E-4ad9-AAA8-819AF4EE7EE8");
				}
			}

			public static Guid Title
			{
				get
				{
					return SPBuiltInFieldId.Title;
				}
			}

			public static Guid Description
			{
				get
				{
					// Description values are read from and written to the built-in Comments field.
					return SPBuiltInFieldId.Comments;
				}
			}

			public static Guid ExpiryDate
			{
				get
				{
					return new Guid("a990e64f-faa3-49c1-aafa-885fda79de62");
				}
			}

			public static Guid StartDate
			{
				get
				{
					return new Guid("51d39414-03dc-4bd0-b777-d3e20cb350f7");
				}
			}

			public static Guid Contact
			{
				get
				{
					return new Guid("aea1a4dd-0f19-417d-8721-95a1d28762ab");
				}
			}

			public static Guid PageLayout
			{
				get
				{
					return new Guid("0f800910-b30d-4c8f-b011-8189b2297094");
				}
			}

			public static Guid AssociatedContentType
			{
				get
				{
					return new Guid("b510aac1-bba3-4652-ab70-2d756c29540f");
				}
			}

			public static Guid AnonymousCacheProfile
			{
			    get
			    {
                    return new Guid("BD51BBE5-9A06-4195-B385-E04FE47A33C8");
			    }
			}

            public static Guid AuthenticatedCacheProfile
			{
                get
                {
                    return new Guid("9A36D6C6-F7D4-4cce-8923-AD99A44E2F5B");
                }
            }

			public static Guid AssociatedVariations
			{
				get
				{
					return new Guid("d211d750-4fe6-4d92-90e8-eb16dff196c8");
				}
			}
		}

		#endregion

		/// <summary>
		/// Trims the value and compares it with "__inherit" ignoring case, so " __INHERIT " gives
		/// true and an all-blank value gives false.
		/// </summary>
		internal static bool IsPropertyInherited(String webPropertyValue)
		{
			var result = false;
			webPropertyValue = webPropertyValue.Trim();
			if (!string.IsNullOrEmpty(webPropertyValue))
			{
				result = String.Compare(webPropertyValue, "__inherit", StringComparison.OrdinalIgnoreCase) == 0;
			}
			return result;
		}

		/// <summary>
		/// The explicit numbers matter because ParsePublishingListType also accepts numeric strings
		/// such as "5" for PublishedLinks.
		/// </summary>
		public enum PublishingListType
		{
			Pages = 0,
			Documents = 1,
			Images = 2,
			SiteCollectionImages = 3,
			SiteCollectionDocuments = 4,
			PublishedLinks = 5,
			RelationshipList = 6,
		}

        #region SPList Pages Layouts

        /// <summary>
        /// Queries the root web's master page catalog for .aspx items of the page layout content
        /// type, wrapping the type test in an extra And with the hidden-flag test when
        /// excludeObsolete is set, sorted by folder then title.
        /// </summary>
        public static SPListItemCollection GetPageLayoutItems(SPSite site, bool excludeObsolete)
        {
            SPList LayoutsDocumentLibrary = site.RootWeb.GetCatalog(SPListTemplateType.MasterPageCatalog);

            // BestMatch picks the catalog's own content type derived from the page layout type, so
            // the query filters on that list-level ID.
            SPContentType contentType = FindContentTypeOnList(LayoutsDocumentLibrary.ContentTypes, PageLayoutContentType);
            var builder = new StringBuilder("<Where><And>");
            // The And opened above needs exactly two children: this content type condition (itself
            // an And when obsolete items are excluded) and the file extension test added next.
            QueryBuilderHelper.AddToQuery(builder, excludeObsolete, contentType.Id.ToString());
            QueryBuilderHelper.AddMatchFileExtensionToQuery(builder, "aspx");
            builder.Append("</And></Where>");
            QueryBuilderHelper.AddOrderByDirAndTitle(builder);
            return GetPageLayouts(LayoutsDocumentLibrary, builder.ToString());
        }

        /// <summary>
        /// Builds the same query text as GetPageLayoutItems but returns the unexecuted SPQuery so
        /// the caller can run or adjust it.
        /// </summary>
        public static SPQuery GetPageLayoutsQuery(SPList LayoutsDocumentLibrary, bool excludeObsolete)
        {
            SPContentType contentType = FindContentTypeOnList(LayoutsDocumentLibrary.ContentTypes, PublishingUtility.PageLayoutContentType);
            var builder = new StringBuilder("<Where><And>");
            QueryBuilderHelper.AddToQuery(builder, excludeObsolete, contentType.Id.ToString());
            QueryBuilderHelper.AddMatchFileExtensionToQuery(builder, "aspx");
            builder.Append("</And></Where>");
            QueryBuilderHelper.AddOrderByDirAndTitle(builder);
            return GetPageLayoutsQuery(LayoutsDocumentLibrary, builder.ToString());
        }

        private static SPQuery GetPageLayoutsQuery(SPList LayoutsDocumentLibrary, string queryString)
        {
            SPQuery layoutsQuery;
            layoutsQuery = new SPQuery();
            // Recursive scope makes the query return items inside subfolders of the catalog, not
            // only at its top level.
            layoutsQuery.ViewAttributes = "Scope=\"Recursive\"";
            layoutsQuery.RowLimit = 0;
            layoutsQuery.Query = queryString;
            // Only these fields are loaded on the returned items, so PageLayout.Create and other
            // readers must stay within this set.
            layoutsQuery.ViewFields = "<FieldRef Name='ID'/>" +
               "<FieldRef Name='Title'/>" +
               "<FieldRef Name='FileRef'/>" +
               "<FieldRef Name='FileDirRef'/>" +
               "<FieldRef Name='FileLeafRef'/>" +
               "<FieldRef Name='FSObjType'/>" +
               "<FieldRef Name='ContentTypeId'/>" +
               "<FieldRef Name='AnonymousCacheProfile'/>" +
               "<FieldRef Name='PublishingAssociatedContentType'/>" +
               "<FieldRef Name='PublishingAssociatedVariations'/>" +
               "<FieldRef Name='AuthenticatedCacheProfile'/>" +
               "<FieldRef Name='Author'/>" +
               "<FieldRef Name='Created'/>" +
               "<FieldRef Name='MasterPageDescription'/>" +
               "<FieldRef Name='PublishingPreviewImage'/>" +
               "<FieldRef Name='Title'/>" +
               "<FieldRef Name='ScopeId' />";
            return layoutsQuery;
        }

        private static SPListItemCollection GetPageLayouts(SPList layoutsDocumentLibrary, string queryString)
        {
            // Builds the query with the fixed view settings and runs it against the library.
            SPQuery layoutsQuery = GetPageLayoutsQuery(layoutsDocumentLibrary, queryString);
            return layoutsDocumentLibrary.GetItems(layoutsQuery);
        }

        #endregion

        #region SPList Pages

        public static SPListItemCollection GetPages(SPWeb web, uint rowLimit)
        {
            // Resolves the web's pages library through its stored ID before querying it.
            return GetPages(GetPagesList(web), rowLimit);
        }

        public static SPListItemCollection GetPages(SPList pagesLibrary, uint rowLimit)
        {
            var query = new SPQuery();

            // The caller's row limit caps how many items one GetItems call returns, and the Where
            // clause drops folders so only page files come back.
            query.RowLimit = rowLimit;
            StringBuilder builder = new StringBuilder("<Where>");
            QueryBuilderHelper.AddExcludeFolderToQuery(builder);
            builder.Append("</Where>");
            query.Query = builder.ToString();
            return pagesLibrary.GetItems(query);
        }
        #endregion

        #region SPList Create Publishing Page

        /// <summary>
        /// Resolves the layout by file name or title among all site layouts before creating the
        /// page.
        /// </summary>
        internal static SPFile CreatePublishingPage(SPWeb web, SPFolder folder, string name, String pageLayout)
        {
            var def = GetPageLayout(web.Site, pageLayout);
            return CreatePublishingPage(web, folder, name, def);
        }

        /// <summary>
        /// Returns the new file, or null when adding it fails with one of the caught exception
        /// types; field values are only written after a successful add.
        /// </summary>
        internal static SPFile CreatePublishingPage(SPWeb web, SPFolder folder, string name, PageLayout layout)
        {
            SPFile file = null;
            Exception exception = null;
            // The name is trimmed before checks, so " home.aspx " becomes "home.aspx"; blank names
            // and other extensions throw ArgumentException.
            name = name.Trim();
            if (name.Length <= 0)
            {
                throw new ArgumentException("Empty Filename", "name");
            }
            if (!name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid extension", "name");
            }
            // Finds the library's content type matching the layout's associated content type,
            // which becomes the new item's content type.
            var ctId = ContentTypeUtility.FindContentTypeInList(folder.DocumentLibrary, layout.AssociatedContentTypeId);
            var files = folder.Files;
            // Every page gets the same shared body bytes holding only the redirection markup.
            var page = GeneratePageStreamAsBytes();
            var sPFileCollectionAddParameter = new SPFileCollectionAddParameters();
            sPFileCollectionAddParameter.RequireWebFilePermissions = false;
            // The caught failures are recorded in exception instead of thrown, so the caller sees
            // a null result rather than the error.
            try
            {
                file = files.Add(name, page, sPFileCollectionAddParameter);
            }
            catch (FileLoadException ex)
            {
                exception = ex;
            }
            catch (SPException ex)
            {
                exception = ex;
            }
            catch (DirectoryNotFoundException ex)
            {
                exception = ex;
            }
            catch (PathTooLongException ex)
            {
                exception = ex;
            }
            catch (COMException ex)
            {
                var errorCode = ex.ErrorCode;
                // Only this one COM error code is treated as a failed add; any other COMException
                // is rethrown unchanged.
                if (errorCode != -2130575209)
                    throw;
                exception = ex;
            }
            if (exception == null)
            {
                var item = file.Item;
                var url = item.Url;
                // The content type is set first, then each writable field that has a typed default
                // receives it.
                item[SPBuiltInFieldId.ContentTypeId] = ctId;
                foreach (SPField field in item.Fields.Cast<SPField>())
                {
                    if ((!field.ReadOnlyField) && (field.DefaultValueTyped != null))
                    {
                        item[field.Id] = field.DefaultValueTyped;
                    }
                }
                
                // These run after the defaults, so Title and Description end up empty, both dates
                // null and Contact the current user whatever defaults the fields had.
                ItemUtility.SetValue(item, FieldIds.Title, "");
                ItemUtility.SetValue(item, FieldIds.Description, "");
                ItemUtility.SetValue(item, FieldIds.ExpiryDate, null);
                ItemUtility.SetValue(item, FieldIds.StartDate, null);
                ItemUtility.SetValue(item, FieldIds.Contact, web.CurrentUser);
                // The layout link stores the layout's URL with its title as the link text, and the
                // layout name also goes into the item's property bag.
                var layoutValue = new SPFieldUrlValue(layout.ServerRelativeUrl);
                layoutValue.Description = layout.Title;
                item[FieldIds.PageLayout] = layoutValue;
                item.Properties["PublishingPageLayoutName"] = layout.Name;
                // SystemUpdate saves the values without changing the item's Modified and Editor
                // information.
                item.SystemUpdate();
                SPWeb rootWeb = web.Site.RootWeb;
            }
            return file;
        }

        internal static byte[] GeneratePageStreamAsBytes()
        {
            // Built once: the markup is UTF-8 encoded into an array three bytes longer, three
            // fixed leading bytes are written, and the markup is copied from offset 3, so markup
            // encoding to 300 bytes gives a 303-byte buffer.
            if (pageAsBytes == null)
            {
                var bytes = Encoding.UTF8.GetBytes(templateRedirectionPageMarkup);
                pageAsBytes = new byte[bytes.Length + 3];
                pageAsBytes[0] = 0xef;
                pageAsBytes[1] = 0xbb;
                pageAsBytes[2] = 0xbf;
                bytes.CopyTo(pageAsBytes, 3);
            }
            return pageAsBytes;
        }
        #endregion

        #region Private helper methods

        /// <summary>
        /// Returns the list content type whose ID equals the site ID or descends from it; when the
        /// best match is unrelated, the result is null.
        /// </summary>
        private static SPContentType FindContentTypeOnList(SPContentTypeCollection listContentTypes, SPContentTypeId siteContentTypeId)
        {
            var bestMatch = listContentTypes.BestMatch(siteContentTypeId);
            if ((bestMatch == siteContentTypeId) || (bestMatch.IsChildOf(siteContentTypeId)))
                return listContentTypes[bestMatch];
            return null;
        }

        /// <summary>
        /// A missing key returns the default at once; a value that cannot be cast to bool also
        /// falls back to the default, while "True" gives true.
        /// </summary>
        private static Boolean GetBooleanProperty(Hashtable properties, String propertyName, Boolean defaultValue)
        {
            if (!properties.ContainsKey(propertyName))
            {
                return defaultValue;
            }
            var valueOut = defaultValue;
            try
            {
                valueOut = Convert.ToBoolean(properties[propertyName], CultureInfo.InvariantCulture);
            }
            catch (InvalidCastException)
            {
                valueOut = defaultValue;
            }
            return valueOut;
        }

		/// <summary>
		/// A missing key, an empty string value or a value that is not a GUID, such as
		/// "not-a-guid", all give the default, Guid.Empty in every caller here.
		/// </summary>
		private static Guid GetGuidProperty(Hashtable properties, string propName, Guid defaultValue)
		{
			if (!properties.ContainsKey(propName))
			{
				return defaultValue;
			}
			var str = properties[propName].ToString();
			if (string.IsNullOrEmpty(str))
			{
				return defaultValue;
			}
			var result = defaultValue;
			try
			{
				result = new Guid(str);
			}
			catch (FormatException)
			{
				result = defaultValue;
			}
			return result;
		}

        /// <summary>
        /// Appends CAML fragments to a shared builder; callers add the enclosing Where and And
        /// elements so the fragments nest correctly.
        /// </summary>
        private class QueryBuilderHelper
        {
            private const string publishingHiddenFieldName = "PublishingHidden";
            private const string contentTypeFieldName = "ContentTypeId";
            private const string fileTypeFieldName = "File_x0020_Type";
            private const string associatedContentTypeFieldName = "PublishingAssociatedContentType";
            private const string titleFieldName = "Title";
            private const string uiVersionFieldName = "UIVersion";

            private QueryBuilderHelper()
            {
            }

            /// <summary>
            /// With excludeObsolete false only the content type Eq is appended; with true both
            /// conditions are wrapped in their own And, so the caller's outer And still sees one
            /// condition here.
            /// </summary>
            internal static void AddToQuery(StringBuilder builder, Boolean excludeObsolete, String contentTypeId)
            {
                if (excludeObsolete)
                {
                    builder.Append("<And>");
                    AddExcludeObsoleteToQuery(builder);
                }
                AddMatchContentTypeToQuery(builder, contentTypeId);
                if (excludeObsolete)
                {
                    builder.Append("</And>");
                }
            }

            internal static void AddExcludeFolderToQuery(StringBuilder builder)
            {
                // FSObjType 1 marks folders, so this keeps only non-folder items.
                builder.Append("<Neq><FieldRef Name=\"FSObjType\"></FieldRef><Value Type=\"Integer\">1</Value></Neq>");
            }

            internal static void AddExcludeObsoleteToQuery(StringBuilder builder)
            {
                // Excludes items whose PublishingHidden flag is set to true.
                builder.AppendFormat("<Neq><FieldRef Name='{0}'/><Value Type='Boolean'>1</Value></Neq>", publishingHiddenFieldName);
            }

            internal static void AddMatchContentTypeToQuery(StringBuilder builder, String contentTypeId)
            {
                // The ID is XML-encoded before going into the query text; the file extension below
                // is treated the same way.
                builder.AppendFormat("<Eq><FieldRef Name='{0}'/><Value Type='ContentTypeId'>{1}</Value></Eq>", contentTypeFieldName, XmlUtility.Encode(contentTypeId));
            }

            internal static void AddMatchFileExtensionToQuery(StringBuilder builder, String fileExtensionWithNoDot)
            {
                builder.AppendFormat("<Eq><FieldRef Name='{0}'/><Value Type='Text'>{1}</Value></Eq>", fileTypeFieldName, XmlUtility.Encode(fileExtensionWithNoDot));
            }

            internal static void AddMatchAssociatedContenTypeToQuery(StringBuilder builder, SPContentType contentType)
            {
                // Wrapping the ID in ";#" delimiters makes Contains match a whole ID inside the
                // stored multi-column value rather than part of a longer one.
                builder.AppendFormat("<Contains><FieldRef Name='{0}'/><Value Type='String'>{1}</Value></Contains>", associatedContentTypeFieldName, ";#" + contentType.Id.ToString() + ";#");
            }

            internal static void AddOrderByDirAndTitle(StringBuilder builder)
            {
                // Results sort by containing folder first and then by title within each folder.
                builder.AppendFormat("<OrderBy><FieldRef Name=\"FileDirRef\" /><FieldRef Name=\"{0}\" /></OrderBy>", titleFieldName);
            }

            internal static void AddCompareUIVersionToQuery(StringBuilder builder, int version)
            {
                // Matches items whose UIVersion equals the given version or is empty, so items
                // with no version set are included too.
                builder.AppendFormat("<Or><Eq><FieldRef Name=\"{0}\"></FieldRef><Value Type=\"MultiChoice\">{1}</Value></Eq><IsNull><FieldRef Name=\"{0}\"></FieldRef></IsNull></Or>", uiVersionFieldName, version);
            }
        }

        #endregion
    }

}
