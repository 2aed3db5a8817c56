using System;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Wiki.Import.Word
{
    /// <summary>
    /// Finds the libraries that wiki pages use.
    /// </summary>
    public static class WikiListUtility
    {
        /// <summary>
        /// Title of the picture library that is created when a web has none
        /// </summary>
        public const string WikiPictureLibraryTitle = "Wiki Pictures";

        /// <summary>
        /// The picture library for the images of wiki pages: the one titled "Wiki Pictures", else the web's first
        /// visible picture library; when there is none and autogeneratePictureLibrary is set, "Wiki Pictures" is created.
        /// </summary>
        public static SPList GetWikiPictureLibrary(SPWeb web, bool autogeneratePictureLibrary)
        {
            // TryGetList returns null instead of throwing when no list has this title.
            SPList library = web.Lists.TryGetList(WikiPictureLibraryTitle);
            if (library != null)
                return library;
            // The fallback is the first visible picture library in the collection's order.
            foreach (SPList list in web.Lists)
            {
                if (!list.Hidden && list.BaseTemplate == SPListTemplateType.PictureLibrary)
                    return list;
            }
            // Without autogeneration, null means the web has no usable picture library.
            if (!autogeneratePictureLibrary)
                return null;
            Guid id;
            using (UnsafeUpdates.Allow(web))
                id = web.Lists.Add(WikiPictureLibraryTitle, "Images of the wiki pages", SPListTemplateType.PictureLibrary);
            // Lists.Add returns the new list's id, which is used to fetch the list itself.
            return web.Lists[id];
        }
    }
}
