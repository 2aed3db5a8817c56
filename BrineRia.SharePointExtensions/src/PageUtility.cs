/*
 * Classifies SharePoint pages as standard, wiki or enterprise wiki, and reads or writes their
 * page-content field. It also adds a ghosted page to a folder by calling a non-public method of
 * the folder's file collection through reflection. Field lookup and classification work either
 * from a PageType passed in by the caller or from the item's content type, tested against the
 * built-in wiki document type and the PageContentType ID. GetPageType for a list checks the list's
 * base template first and its content types second. Anything that matches nothing falls back to
 * PageType.Standard or to null.
 */
using System;

using Microsoft.SharePoint;

using Microsoft.SharePoint.Utilities;
using System.Reflection;

namespace BrineRia.SharePointExtensions {
    public sealed class PageUtility {

        /// <summary>
        /// Items whose content type is a child of this ID count as EnterpriseWiki, and their
        /// content lives in the PublishingPageContentField column.
        /// </summary>
        static readonly SPContentTypeId PageContentType = new SPContentTypeId("0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF39");
        static readonly Guid PublishingPageContentField = new Guid("F55C4D88-1F2E-4ad9-AAA8-819AF4EE7EE8");

        /// <summary>
        /// Compared with SPList.BaseTemplate cast to int, because the enum value is not used by
        /// name here.
        /// </summary>
        private const int PublishingPageLibraryTemplate = 850;

        /// <summary>
        /// WebPart and StandardWebPartPage are aliases with the same value as Standard, so all
        /// three compare equal and GetPageType can only report Standard for them.
        /// </summary>
        public enum PageType {
            Standard,
            Wiki,
            EnterpriseWiki,
            WebPart = Standard,
            StandardWebPartPage = Standard
        }

        /// <summary>
        /// Delegates with the list's root folder, so the page is added at the top of the library.
        /// </summary>
        public static SPFile AddGhostedPage(SPList list, string fileName, string sourcePath) {
            return AddGhostedPage(list.RootFolder, fileName, sourcePath);
        }

        public static SPFile AddGhostedPage(SPFolder folder, string fileName, string sourcePath) {

            SPFile file = null;

            // DeclaredOnly means the method must be declared on the runtime type of the collection
            // itself; inherited members are not searched.
            BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod;

            try {

                SPFileCollection col = folder.Files;
                Type type = col.GetType();

                // Looked up by name only. If more than one matching overload exists, GetMethod
                // throws, and the catch below wraps that error too.
                MethodInfo addGhostedMethod = type.GetMethod("AddGhosted", flags);

                if (addGhostedMethod == null) {
                    throw new ApplicationException("Could not find method 'AddGhosted'");
                }

                // Builds the target URL from the folder, e.g. folder "/sites/a/Pages" and name
                // "home.aspx" give "/sites/a/Pages/home.aspx".
                string strFileName = SPUrlUtility.CombineUrl(folder.ServerRelativeUrl, fileName);

                // Called with the source path, the combined server-relative URL and false, and the
                // return value is cast to SPFile.
                file = (SPFile)addGhostedMethod.Invoke(col, new object[] { sourcePath, strFileName, false });
            } catch (Exception x) {
                // Every failure in the try block, including the missing-method exception thrown
                // above, reaches callers as one ApplicationException with the original error as
                // its inner exception.
                throw new ApplicationException(string.Format("Could not call 'AddGhosted(string,string)'. {0}", x.Message), x);
            }

            return file;
        }


        /// <summary>
        /// Chooses the field from the item's content type. It returns null when no content field
        /// matches or the stored value is not a string.
        /// </summary>
        public static string GetWikiContent(SPListItem item) {
            string o = null;
            SPField field = GetPageContentField(item);
            if (field != null) {
                o = item[field.Id] as string;
            }
            return o;
        }

        /// <summary>
        /// Uses the caller's PageType instead of the content type. Standard returns null without
        /// reading the item.
        /// </summary>
        public static string GetWikiContent(SPListItem item, PageType type) {

            string strContents = null;

            if (type == PageType.Wiki) {
                strContents = item[SPBuiltInFieldId.WikiField] as string;
            } else if (type == PageType.EnterpriseWiki) {
                strContents = item[PublishingPageContentField] as string;
            }

            return strContents;
        }

        /// <summary>
        /// Only assigns the field value; nothing here calls Update on the item. Items with no
        /// matching content field are left untouched.
        /// </summary>
        public static void SetWikiContent(SPListItem item, string contents) {
            SPField field = GetPageContentField(item);
            if (field != null) {
                item[field.Id] = contents;
            }
        }

        public static void SetWikiContent(SPListItem item, PageType type, string contents) {

            if (type == PageType.Wiki) {
                item[SPBuiltInFieldId.WikiField] = contents;
            } else if (type == PageType.EnterpriseWiki) {
                item[PublishingPageContentField] = contents;
            }
        }

        /// <summary>
        /// An empty content type ID yields null. Wiki is tested before PageContentType, so a type
        /// that descends from both resolves to the wiki field.
        /// </summary>
        public static SPField GetPageContentField(SPListItem item) {

            SPContentTypeId ctId = ItemUtility.GetContentTypeId(item);

            if (ctId == SPContentTypeId.Empty) {
                return null;
            }

            if (ctId.IsChildOf(SPBuiltInContentTypeId.WikiDocument)) {
                return item.Fields[SPBuiltInFieldId.WikiField];
            } else if (ctId.IsChildOf(PageContentType)) {
                return item.Fields[PublishingPageContentField];
            }

            return null;
        }

        /// <summary>
        /// A null file, a missing file or a file outside a document library is reported as
        /// Standard. Without a content type, the decision rests on which content field holds
        /// non-empty text, and the wiki field wins if both do.
        /// </summary>
        public static PageType GetPageType(SPFile file) {

            if (file != null && file.Exists && file.InDocumentLibrary) {

                SPListItem item = file.Item;

                if (item != null) {

                    SPContentTypeId ctId = ItemUtility.GetContentTypeId(item);

                    if (ctId == SPContentTypeId.Empty) {

                        if (ItemUtility.HasField(item, SPBuiltInFieldId.WikiField) && !string.IsNullOrEmpty(item[SPBuiltInFieldId.WikiField] as string)) {
                            return PageType.Wiki;
                        } else if (ItemUtility.HasField(item, PublishingPageContentField) && !string.IsNullOrEmpty(item[PublishingPageContentField] as string)) {
                            return PageType.EnterpriseWiki;
                        }
                    } else {
                        if (ctId.IsChildOf(SPBuiltInContentTypeId.WikiDocument)) {
                            return PageType.Wiki;
                        } else if (ctId.IsChildOf(PageContentType)) {
                            return PageType.EnterpriseWiki;
                        }
                    }
                }
            }

            return PageType.Standard;
        }

        /// <summary>
        /// Template checks run before content-type checks, so a wiki page library reports Wiki even
        /// if it also holds the page content type. A null list or a list that is not a document
        /// library gives Standard.
        /// </summary>
        public static PageType GetPageType(SPList list) {

            if (list != null && list.BaseType == SPBaseType.DocumentLibrary) {

                if (list.BaseTemplate == SPListTemplateType.WebPageLibrary) {
                    return PageType.Wiki;
                } else if ((int)list.BaseTemplate == PublishingPageLibraryTemplate) {
                    return PageType.EnterpriseWiki;
                }

                if (ContentTypeUtility.HasListContentType(list, SPBuiltInContentTypeId.WikiDocument)) {
                    return PageType.Wiki;
                } else if (ContentTypeUtility.HasListContentType(list, PageContentType)) {
                    return PageType.EnterpriseWiki;
                }
            }

            return PageType.Standard;
        }
    }
}
