using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aspose.Words.Saving;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Wiki.Import.Word
{
    /// <summary>
    /// Holds the configuration of the import parser
    /// </summary>
    public class WordImportConfig : IImageSavingCallback
    {
        private String headingStyleName = "Heading 1";
        private String tempdir = String.Empty;
        private String xmlDeclaration = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?>";
        private String imageDirectory = "wikiimages";
        private String wikiPageTitle = "Imported Wikipage";
        private List<String> imageNames = new List<string>();
        private bool importAsOnePage;
        private SaveOptions saveOptions;

        /// <summary>
        /// Word document to import
        /// </summary>
        public Stream WordDocument { get; set; }

        /// <summary>
        /// Returns null for a null list or an empty name; otherwise reads from the list's root
        /// folder properties.
        /// </summary>
        internal static List<String> GetSplittedPropertyFromList(Microsoft.SharePoint.SPList list, String propName, Char[] seperator)
        {
            if (list == null)
                return null;
            if (String.IsNullOrEmpty(propName))
                return null;

            Hashtable props = list.RootFolder.Properties;
            return GetSplittedPropertyFromList(props, propName, seperator);
        }
        /// <summary>
        /// Returns null when the bag is null, the name is empty, or the value is missing, not a
        /// string or empty. Empty entries are kept: "a;;b" gives "a", "" and "b".
        /// </summary>
        internal static List<String> GetSplittedPropertyFromList(Hashtable props, String propName, Char[] seperator)
        {
            if (props == null)
                return null;
            if (String.IsNullOrEmpty(propName))
                return null;

            String propVal = props[propName] as String;
            if (String.IsNullOrEmpty(propVal))
                return null;

            return new List<string>(propVal.Split(seperator));
        }
        /// <summary>
        /// Lists named in "bbwiki_reffoldernew" come first, tagged "Referenced"; every other
        /// visible list of the web that the current user can see and that isn't a wiki page library
        /// follows. Any exception returns the entries gathered so far.
        /// </summary>
        internal static List<LookupValue> GetLists(SPList wikiList)
        {
            List<LookupValue> list = new List<LookupValue>();
            try
            {
                List<String> referencedListIds = GetSplittedPropertyFromList(wikiList, "bbwiki_reffoldernew", new Char[] { ';' });
                if (referencedListIds != null && referencedListIds.Count > 0)
                {
                    SPList referencedList;
                    foreach (String guid in referencedListIds)
                    {
                        try
                        {
                            // Empty entries come from leading, trailing or doubled separators.
                            if (String.IsNullOrEmpty(guid))
                                continue;
                            referencedList = wikiList.ParentWeb.Lists[new Guid(guid)];
                            list.Add(new LookupValue(guid, referencedList.Title, "Referenced"));
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    }
                }
                SPListCollection webLists = wikiList.ParentWeb.Lists;
                // Limits enumeration to lists the current user has permission to see.
                webLists.ListsForCurrentUser = true;
                foreach (SPList list1 in webLists)
                {
                    if (!list1.Hidden
                        && list1.ID != wikiList.ID
                        && list1.BaseTemplate != SPListTemplateType.WebPageLibrary)//not hidden, no wikilist
                    {
                        if (referencedListIds != null)
                        {
                            // The comparison uses the "B" format, lowercase with braces, and is
                            // case sensitive. Ids stored in another form are listed a second time.
                            if (referencedListIds.Contains(list1.ID.ToString("B")))
                                continue;
                        }
                        SPFolder rootfolder = list1.RootFolder;
                        String propval = rootfolder.Properties["bbwiki_reffolder"] as String;
                        // The older "bbwiki_reffolder" marker counts only when no id is configured
                        // under "bbwiki_reffoldernew".
                        Boolean withfolder = (referencedListIds == null || referencedListIds.Count == 0) && !String.IsNullOrEmpty(propval);
                        list.Add(new LookupValue(list1.ID.ToString("B"), list1.Title, withfolder ? "Referenced" : ""));

                    }
                }
            }
            catch (Exception)
            {
                return list;
            }
            return list;
        }
        /// <summary>
        /// The title meta data property of the resulting Wikipage
        /// </summary>
        public String WikiPageTitle { get{ return wikiPageTitle; } set { wikiPageTitle = value; } }
        /// <summary>
        /// Library, where to store images (see FileSaving event) 
        /// </summary>
        public String ImageList { get { return imageDirectory; } set { imageDirectory = value; } }
        /// <summary>
        /// the location, where temp files  will be stored
        /// </summary>
        public String TempDir
        {
            get
            {
                // Relative to the process's current directory, so the default depends on where the
                // host runs.
                if (String.IsNullOrEmpty(tempdir))
                    return Path.GetFullPath("../../doc/");
                return tempdir;
            }
            set { tempdir = value; }
        }
        /// <summary>
        /// Xmldeclaration on top of the Xml tree
        /// </summary>
        public String XmlDeclaration { get {return xmlDeclaration;} set{xmlDeclaration = value;}}
        /// <summary>
        /// The name of the WordStyle which determines, that a new document begins
        /// </summary>
        public String HeadingStyleName { get { return headingStyleName; } set { headingStyleName = value; } }
        /// <summary>
        /// Object to configure the OutPut process (only HTML save object supported for now)
        /// </summary>
        public SaveOptions DocumentSaveOptions { get { if (saveOptions == null) CreateDefaultSaveOptions(); return saveOptions; } set { saveOptions = value; } }

        /// <summary>
        /// Loacation (wiki library) where the files are stored
        /// </summary>
        public String WikiLocation { get; set; }
        /// <summary>
        /// Do or Do not split the document into pages
        /// </summary>
        public bool ImportAsOnePage { get { return importAsOnePage; } set { importAsOnePage = value; } }
        /// <summary>
        /// Split by configured Headings (title from heading)
        /// </summary>
        public bool GenerateFromTitle { get; set; }
        /// <summary>
        /// Split by Chapter feature enabled (e.g. 'slide Show')
        /// </summary>
        public bool GenerateFromChapter { get; set; }
        /// <summary>
        /// Split by section
        /// </summary>
        public bool GenerateFromSection { get; set; }
        /// <summary>
        /// Veto for inline formating of fonts (remove <font></font> and similar)
        /// </summary>
        public bool StripInlineFonts { get; set; }
        /// <summary>
        /// Veto for inline formating(besides fonts. remove <b></b> and similar)
        /// </summary>
        public bool StripInlineFormating { get; set; }
        /// <summary>
        /// Veto for coverpage (if Header-List-Info detected)
        /// </summary>
        public bool StripCoverpage { get; set; }
        /// <summary>
        /// Veto for table of content  (if TOF-List-Info detected)
        /// </summary>
        public bool StripTOC { get; set; }


        public bool StripHeaderFooter { get; set; }

        public List<String> ImageNames { get { return imageNames; } }

        /// <summary>
        /// Built lazily on the first get, so TempDir is read at that moment. Images go to TempDir
        /// with embedded CSS, and this object as callback renames each image.
        /// </summary>
        private void CreateDefaultSaveOptions()
        {
            saveOptions = new HtmlSaveOptions();

            ((HtmlSaveOptions)saveOptions).CssStyleSheetType = CssStyleSheetType.Embedded;
            ((HtmlSaveOptions)saveOptions).ImagesFolder = TempDir;
            ((HtmlSaveOptions)saveOptions).ImageSavingCallback = this;
        }
        /// <summary>
        /// Callback method for renaming saved images
        /// </summary>
        /// <param name="e">event arg with img filename</param>
        public void ImageSaving(ImageSavingArgs e)
        {
            // "image001.png" under the title "Imported Wikipage" becomes "Imported Wikipage_<new
            // guid>.png". A name without a dot, or whose only dot is its first character, gives an
            // empty extension and a trailing dot.
            String ext = "";
            Int32 lastDot = e.ImageFileName.LastIndexOf(".");
            if (lastDot > 0)
            {
                ext = e.ImageFileName.Substring(lastDot + 1);
            }
            Guid guid = Guid.NewGuid();
            String file = String.Format("{0}_{1}.{2}", WikiPageTitle, guid.ToString(), ext);
            e.ImageFileName = file;
            // Names accumulate over every save made with these options and are never cleared here.
            imageNames.Add(e.ImageFileName);

        }
    }
}
