/*
 * Imports an uploaded .doc, .docx or .rtf file into a SharePoint wiki library as one or more
 * pages, and copies its images into a library the user picks. On first load the page fills the
 * library dropdown. It also locks any split or strip control whose mode is fixed in the property
 * bag of the wiki library's root folder, which is found through the "list" request parameter. The
 * import button checks the extension and calls MakeImport. MakeImport saves the upload to a random
 * temp folder, has Word2WikiImporter split it into Aspose documents, strips parts, converts each
 * part to XHTML, cleans it and hands it to HandleImport, which creates the page, uploads the
 * images and rewrites their paths. Progress text builds up in logMessage, is shown in lblMessage,
 * and the temp folder is deleted when the import finishes.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using System.Web.UI.WebControls;
using Aspose.Words;
using Aspose.Words.Saving;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Collections;
using BrineRia.Common.Logging;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Collections.Generic;
using BrineRia.SharePointExtensions.Galleries;

namespace BrineRia.SharePointExtensions.Wiki.Import.Word
{
    public class ImportPage : BaseSettingsPage
    {
        /// <summary>
        /// Compared with the lowercased text from the last dot of the uploaded name, so "Spec.DOCX"
        /// passes as ".docx".
        /// </summary>
        private static readonly string[] allowedExtensionsForUpload = { ".doc", ".docx", ".rtf" };
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(ImportPage));
        /// <summary>
        /// Reset at the start of each MakeImport and filled with the ServerUrl that HandleImport
        /// returns for each page it creates.
        /// </summary>
        protected List<string> UrlWikiPagesCreated;
        protected RadioButtonList rbSplitChoice;
        protected DropDownList ddImageLibrary;
        protected FileUpload FileUpload1;
        protected Button btImport;
        protected Label lblMessage;
        protected CheckBox cbStripTOC;
        protected CheckBox cbStripCover;
        protected CheckBox cbStripFooter;
        /// <summary>
        /// Instance field, so it starts empty on each request and collects the progress and error
        /// text of one import.
        /// </summary>
        string logMessage = string.Empty;

        /// <summary>
        /// Aspose calls this for each image it writes while saving HTML, before the file name is
        /// used, so a renamed file and its src attribute agree: "image001.jpeg" becomes
        /// "image001.jpg".
        /// </summary>
        public class HandleImageSaving : IImageSavingCallback
        {
            void IImageSavingCallback.ImageSaving(ImageSavingArgs e)
            {
                // EndsWith is case-sensitive here, so ".JPEG" is left as it is, and Replace
                // changes every ".jpeg" in the name, not only the suffix.
                if (e.ImageFileName.EndsWith(".jpeg"))
                {
                    e.ImageFileName = e.ImageFileName.Replace(".jpeg", ".jpg");
                }
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs on the first request only; on postbacks the controls keep their posted values,
            // so the user's choices reach CreateConfiguration.
            if (!IsPostBack)
            {
                SetupImageLibsSelection();
                SetupPreSelections();
            }

        }

        /// <summary>
        /// A setting other than user-defined disables its control and forces its value;
        /// CreateConfiguration reads only the controls, so forced folder settings win. Without a
        /// "list" parameter GetFolder returns null and reading Properties throws.
        /// </summary>
        private void SetupPreSelections()
        {
            SPFolder folder =GetFolder();
            Hashtable ht = folder.Properties;
            SplitValue split = PropertyTool.ReadSplitInfo(ht);
            StripMode coverStrip = PropertyTool.ReadStripInfo(ht, StripProperty.Coverpage);
            StripMode tocStrip = PropertyTool.ReadStripInfo(ht, StripProperty.TOC);
            StripMode footerStrip = PropertyTool.ReadStripInfo(ht, StripProperty.HeaderFooter);

            
            if (split != SplitValue.UserDefined)
            {
                rbSplitChoice.Enabled = false;
                // The enum's integer becomes the selected radio value, so the radio items must use
                // the same numbers that CreateConfiguration switches on ("1" to "3").
                rbSplitChoice.SelectedValue = ((int)split).ToString();
            }

            if (coverStrip != StripMode.User)
            {
                cbStripCover.Enabled = false;
                // Any fixed mode other than Always leaves the box unchecked, which turns that
                // stripping off.
                if (coverStrip == StripMode.Always)
                {
                    cbStripCover.Checked = true;
                }
                else
                {
                    cbStripCover.Checked = false;
                }
            }
            
            if (tocStrip != StripMode.User)
            {
                cbStripTOC.Enabled = false;
                if (tocStrip == StripMode.Always)
                {
                    cbStripTOC.Checked = true;
                }
                else
                {
                    cbStripTOC.Checked = false;
                }
            }
            
            if (footerStrip != StripMode.User)
            {
                cbStripFooter.Enabled = false;
                if (footerStrip == StripMode.Always)
                {
                    cbStripFooter.Checked = true;
                }
                else
                {
                    cbStripFooter.Checked = false;
                }
            }
        }

        /// <summary>
        /// Lists each non-hidden document library of the current web with a document, picture or
        /// web page library template, or template number 851. The title is used as both text and
        /// value, and the list returned by CurrentPictureLibrary is preselected.
        /// </summary>
        private void SetupImageLibsSelection()
        {
            ListItemCollection items = this.ddImageLibrary.Items;
            SPList preferedList = CurrentPictureLibrary;
            foreach (SPList list in SPContext.Current.Web.Lists)
            {
                // The non-short-circuit & and | evaluate every operand but give the same result as
                // && and ||.
                if (!list.Hidden & list.BaseType == SPBaseType.DocumentLibrary
                    & (list.BaseTemplate == SPListTemplateType.DocumentLibrary | list.BaseTemplate == SPListTemplateType.PictureLibrary
                    | list.BaseTemplate == SPListTemplateType.WebPageLibrary | (int)list.BaseTemplate == 851))
                {
                    ListItem li = new ListItem(list.Title, list.Title);
                    if (preferedList != null && preferedList.ID == list.ID)
                        li.Selected = true;
                    items.Add(li);
                }

            }
        }

        private SPList m_currentPicLib;

        /// <summary>
        /// Fetched once per page instance; GetWikiPictureLibrary is asked to create the library if
        /// missing, so the first read of this property may add a list to the web.
        /// </summary>
        public SPList CurrentPictureLibrary
        {
            get
            {
                if (m_currentPicLib == null)
                {
                    m_currentPicLib = WikiListUtility.GetWikiPictureLibrary(SPContext.Current.Web, autogeneratePictureLibrary: true);
                }
                return m_currentPicLib;
            }
        }

        /// <summary>
        /// Checks run in order: a file must be present, then its extension must be allowed; either
        /// failure sets lblMessage and returns before anything is written.
        /// </summary>
        public void btImport_Clicked(object sender, EventArgs e)
        {

            if (!this.FileUpload1.HasFile)
            {
                lblMessage.Text = "please specify a file";
                return;
            }
            string ext = this.FileUpload1.FileName.ToLower();
            // Example: "Report.Final.DOCX" gives ".docx". A name such as ".docx", whose only dot
            // is at index 0, is compared whole and still matches, while "readme" is compared whole
            // and fails.
            if (ext.LastIndexOf(".") > 0)
                ext = ext.Substring(ext.LastIndexOf("."));
            bool extVal = false;
            for (int i = 0; i < ImportPage.allowedExtensionsForUpload.Length; i++)
            {
                if (ext == ImportPage.allowedExtensionsForUpload[i])
                {
                    extVal = true;
                    break;
                }
            }
            if (!extVal)
            {
                lblMessage.Text = string.Format("File extension '{0}' is not a valid word document extension", ext);
                return;
            }
            try
            {
                MakeImport();
                // With a "debug" request parameter the accumulated log text stays and the success
                // note is appended; otherwise the label shows only the success note.
                if (Request["debug"] != null)
                {
                    this.lblMessage.Text += "<br/>Import has succeeded.";
                }
                else
                    this.lblMessage.Text = "Import has succeeded.";
            }
            catch (Exception ex)
            {
                // Any exception from MakeImport ends here: its text is added to the log shown to
                // the user and it is logged as a warning.
                logMessage += ex.ToString();
                this.lblMessage.Text = logMessage;
                s_log.Warn(ex);
            }
        }

        internal static void CreateWorkingDirectoryRoot(string path)
        {
            // Creates missing parent folders and does nothing if the folder exists; MakeImport
            // calls this inside its elevated delegate.
            Directory.CreateDirectory(path);
            
            //--->share this path with Everyone and give it Read-Write-Modify grants (Windows ACLs; under Mono on Unix the folder is the process user's)
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                AddDirectorySecurityToEveryone(path, FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ReadPermissions, AccessControlType.Allow);
        }



        /// <summary>
        /// Reads the folder's current ACL, adds one rule for the world SID that is inherited by
        /// subfolders and files, and writes the ACL back, keeping the rules already there.
        /// </summary>
        private static void AddDirectorySecurityToEveryone(string fileName, FileSystemRights rights, AccessControlType controlType)
        {
            DirectoryInfo dInfo = new DirectoryInfo(fileName);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            
            dSecurity.AddAccessRule(new FileSystemAccessRule(everyone,
                               rights,
                               InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                               PropagationFlags.None,
                               controlType));
           
            dInfo.SetAccessControl(dSecurity);
        }


        private void MakeImport()
        {
            UrlWikiPagesCreated = new List<string>();
            // GetTempPath ends with a separator and the trailing separator added here lets file
            // names be appended directly, giving "<temp><random>\<name>".
            string tempWorkDirectory = Path.GetTempPath() + Path.GetRandomFileName() + Path.DirectorySeparatorChar;

            try
            {
                string uploadedWorkDocument = tempWorkDirectory + FileUpload1.FileName;

                // Creating the folder and writing the upload run under the application pool
                // identity; the delegate runs synchronously, so the file exists before
                // CreateConfiguration opens it.
                SPSecurity.RunWithElevatedPrivileges(

                    delegate()
                    {
                        CreateWorkingDirectoryRoot(tempWorkDirectory);
                        logMessage += " Saved to " + uploadedWorkDocument + " <br/>";
                        FileUpload1.SaveAs(uploadedWorkDocument);
                    }
                 );

                // --- Configure html save options to place images in the working directory and to use external stylesheets.
                HtmlSaveOptions saveOptions = new HtmlSaveOptions();
                saveOptions.CssStyleSheetType = CssStyleSheetType.External;
                saveOptions.ImagesFolder = tempWorkDirectory;
                saveOptions.ImageSavingCallback = new HandleImageSaving();

                // CreateConfiguration opens the saved upload and throws when no library is chosen
                // or the "list" parameter is missing; such exceptions pass through the finally
                // block to btImport_Clicked.
                WordImportConfig cfg = CreateConfiguration(tempWorkDirectory, uploadedWorkDocument, saveOptions);
                Word2WikiImporter importer = new Word2WikiImporter(cfg);
                importer.DoImport();

                List<StyleMapping> maps = PropertyTool.ReadStylesFromPropertyBag(GetFolder());
                string tempFile = string.Empty;

                // A null result only sets a message; no exception is thrown and no page is
                // created.
                if (importer.TargetDocuments != null)
                {
                    int docNumber = 0;
                    for (int i = 0; i < importer.TargetDocuments.Count; i++)
                    {
                        Aspose.Words.Document d = importer.TargetDocuments[i];
                        // docNumber is still 0 only for the first part, so only the first part
                        // loses its cover page, while header, footer and table of contents are
                        // stripped from every part.
                        if (cfg.StripCoverpage && docNumber == 0)
                        {
                            AsposeHelper.RemoveCoverpage(ref d);
                        }
                        
                        if (cfg.StripHeaderFooter)
                        {
                            AsposeHelper.StripFooterHeader(d);
                        }
                        
                        if (cfg.StripTOC)
                        {
                            AsposeHelper.RemoveTableOfContents(d, 0);
                        }
                        

                        // Incremented before use, so file names and page suffixes are 1-based: the
                        // third part gets 3.
                        docNumber++;
                        tempFile = tempWorkDirectory + "rq_onepage" + docNumber + ".html";
                        // Example: upload "Spec.docx", second part, gives
                        // "<temp>Spec.docxtempFile_2.html"; the images go to ImagesFolder, the
                        // same temp folder, named by the callback.
                        tempFile = string.Format("{0}{1}tempFile_{2}.html",tempWorkDirectory, FileUpload1.FileName,docNumber);
                        d.Save(tempFile, saveOptions);
                        Stream htmlStream = AsposeHelper.CreateXHtmlFromDocument(d, cfg.XmlDeclaration, saveOptions, tempWorkDirectory,docNumber);

                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.Load(htmlStream);
                        logMessage += string.Format("XML from document #{0} loaded <br>", docNumber);
                        this.lblMessage.Text = logMessage;
                        // HandleImageImport later looks up each src as cfg.TempDir plus the src
                        // and skips any it cannot find, so the src values left here decide which
                        // images are uploaded.
                        AsposeHelper.StripImagePaths(xmlDoc);
                        // Style mappings come from the folder property bag read above; the text
                        // CleanStyles returns is added to the log.
                        logMessage = logMessage + "<br/>" + AsposeHelper.CleanStyles(xmlDoc, maps);
                        MemoryStream memStrOut = new MemoryStream();
                        xmlDoc.Save(memStrOut);
                        xmlDoc.Save(tempWorkDirectory + "out.html");
                        memStrOut.Position = 0;
                        // CleanLinks edits xmlDoc in place after memStrOut and out.html were
                        // written, so only the wikiStream serialization below carries the cleaned
                        // links.
                        CleanLinks(xmlDoc);
                        
                        this.lblMessage.Text = logMessage;
                        try
                        {
                            using (MemoryStream wikiStream = new MemoryStream())
                            {
                                // Serializing and reading back gives the page markup as a string,
                                // while the XmlDocument itself is still passed on so images are
                                // found from the DOM.
                                xmlDoc.Save(wikiStream);
                                wikiStream.Position = 0;

                                string wikHtmlDocument = string.Empty;

                                using (StreamReader reader = new StreamReader(wikiStream))
                                {
                                    wikHtmlDocument = reader.ReadToEnd();
                                }

                                // An empty serialization creates no page and adds no URL.
                                if (!string.IsNullOrEmpty(wikHtmlDocument))
                                {
                                    logMessage += string.Format("content read", docNumber);
                                    this.lblMessage.Text = logMessage;
                                    // The total part count lets HandleImport add the "_n" suffix
                                    // only when the upload was split into more than one page.
                                    this.UrlWikiPagesCreated.Add(HandleImport(wikHtmlDocument, xmlDoc, docNumber, cfg,importer.TargetDocuments.Count));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure in one part is logged and the loop goes on, so pages
                            // already created for earlier parts remain.
                            logMessage += ex.ToString();
                            this.lblMessage.Text = logMessage;
                            s_log.Error(ex);
                        }
                  

                    }
                    s_log.Info(string.Format("all  documents have been handled"));
                }
                else
                {
                    lblMessage.Text = "Error: no documents could be extracted";
                }

            }
            finally
            {
                try
                {
                    // Runs on success and failure alike and removes the folder with all its files;
                    // a failed delete is only logged.
                    Directory.Delete(tempWorkDirectory, true);
                }
                catch (Exception exx)
                {
                    s_log.Info(exx);
                }
            }

        }




        /// <summary>
        /// Builds the importer settings from the form controls, which SetupPreSelections may
        /// already have forced, and from the request.
        /// </summary>
        private WordImportConfig CreateConfiguration(string tempWorkDirectory, string uploadedWorkDocument, HtmlSaveOptions saveOptions)
        {
            WordImportConfig wic = new WordImportConfig();

            SPFolder folder = GetFolder();

            Hashtable ht = folder.Properties;

            SplitValue split = PropertyTool.ReadSplitInfo(ht);
            StripMode coverStrip = PropertyTool.ReadStripInfo(ht, StripProperty.Coverpage);
            StripMode tocStrip = PropertyTool.ReadStripInfo(ht, StripProperty.TOC);
            StripMode footerStrip = PropertyTool.ReadStripInfo(ht, StripProperty.HeaderFooter);

            wic.StripCoverpage = cbStripCover.Checked;
            wic.StripHeaderFooter = cbStripFooter.Checked;
            wic.StripTOC = cbStripTOC.Checked;

            // SelectedIndex is -1 when no library matched the filter in SetupImageLibsSelection
            // and the dropdown is empty.
            if (this.ddImageLibrary.SelectedIndex < 0)
                throw new ArgumentException("No image library has been chosen!");

            wic.ImageList = this.ddImageLibrary.SelectedItem.Value;
            // "1" imports as one page, "2" splits by title and "3" splits by section; any other
            // value leaves all three flags unset.
            switch (rbSplitChoice.SelectedValue)
            {
                case "1":
                    wic.ImportAsOnePage = true;
                    break;
                case "2":
                    wic.GenerateFromTitle = true;
                    break;
                case "3":
                    wic.GenerateFromSection = true;
                    break;
                default:
                    break;
            }


            wic.DocumentSaveOptions = saveOptions;
            // Opens the upload saved in MakeImport, whose elevated delegate must have run first,
            // and keeps the stream in the config for the importer.
            wic.WordDocument = new FileStream(uploadedWorkDocument, System.IO.FileMode.Open);
            wic.TempDir = tempWorkDirectory;
            // Example: "Spec.docx" gives "Spec", which HandleImport URL-encodes into the page file
            // name.
            wic.WikiPageTitle = System.IO.Path.GetFileNameWithoutExtension(FileUpload1.FileName);

            // The value may be a list GUID or a list title; HandleImport and CreateWikiPage try it
            // as a GUID first and fall back to the title.
            if (Request.Params["list"] != null)
                wic.WikiLocation = Request.Params["list"];
            else
                throw new Exception("A Request must specify a url parameter 'list' with the GUID of the current Wiki library");

            return wic;

        }


        /// <summary>
        /// Collects the distinct src values of all img elements in document order and skips images
        /// without src; the Where scan over the growing list makes duplicates cost a pass each.
        /// </summary>
        private List<string> GetImages(XmlDocument xmldoc)
        {
            List<string> imgs = new List<string>();
            XmlNodeList nl = xmldoc.GetElementsByTagName("img");
            foreach (XmlNode image in nl)
            {
                if (image.Attributes["src"] != null)
                {
                    if (imgs.Where(w => w.Equals(image.Attributes["src"].Value)).Count() == 0)
                    {
                        imgs.Add(image.Attributes["src"].Value);
                    }
                }
            }
            return imgs;
        }



        /// <summary>
        /// Works in three passes over the same anchor list. The first pass gathers anchor names.
        /// The second replaces in-page links whose target is neither an anchor name nor an element
        /// id with "#" and counts them. The third unwraps anchors named OLE_LINK, keeping their
        /// content.
        /// </summary>
        private void CleanLinks(XmlDocument xmldoc)
        {
            int count = 0;
            List<string> anchors = new List<string>();

            XmlNodeList nl = xmldoc.GetElementsByTagName("a");
            foreach (XmlNode node in nl)
            {
                if (node.Attributes["name"] != null)
                {
                    anchors.Add(node.Attributes["name"].Value);
                }
            }

            foreach (XmlNode node in nl)
            {
                if (node.Attributes["href"] != null)
                {
                    // href="#_ftn1"

                    string href = node.Attributes["href"].Value;
                    if (href.StartsWith("#"))
                    {
                        // Replace removes every "#", so "#_ftn1" becomes "_ftn1".
                        href = href.Replace("#", string.Empty);

                        if (href.StartsWith("_ftn"))
                        {
                            // "_ftn1" becomes "_ftnref1", so a link to footnote 1 is checked
                            // against the name of the reference anchor for footnote 1.
                            href = "_ftnref" + href.Substring(4);
                        }
                        var qry = anchors.Where(w => w.ToString().Equals(href));
                        if (qry.Count() == 0 && qry.Count() == 0 &&
                            xmldoc.SelectNodes(string.Format("//*[@id='{0}']", href)).Count == 0)
                        { //avoid multiple pages that do not contain the hashtagged string
                            node.Attributes["href"].Value = "#";
                            count++;
                        }
                    }
                }
            }

            // GetElementsByTagName returns a live list, so removing an anchor shifts the later
            // entries down; the decrement makes the loop revisit the same index.
            for (int i = 0; i < nl.Count; i++)
            {
                XmlNode node = nl[i];
                if (node.Attributes["name"] != null && node.Attributes["name"].Value.StartsWith("OLE_LINK"))
                {
                    XmlNode parent = node.ParentNode;
                    while (node.FirstChild != null)
                    {
                        // Moving each child in front of the anchor keeps its text and markup in
                        // place before the empty anchor is removed.
                        parent.InsertBefore(node.FirstChild, node);
                    }
                    parent.RemoveChild(node);
                    i--;
                }
            }

            s_log.Info(string.Format("{0} links have been corrected", count));
        }

        /// <summary>
        /// Opens its own SPSite and SPWeb from the current context's IDs, and both are disposed by
        /// the using blocks. It resolves the image list by title, the value of the dropdown, and
        /// the wiki list by GUID or title. It then creates the page, uploads the images and saves
        /// the rewritten content, and returns the page's ServerUrl.
        /// </summary>
        private string HandleImport(string wikHtmlDocument, XmlDocument xmlDoc, int documentNumber, WordImportConfig cfg,int numberOfDocumentsComplete)
        {
            string encodedPageUrl = string.Empty;
            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(string.Format("read web {0}<br>", SPContext.Current.Web.Title));
            }

            Guid siteGuid = SPContext.Current.Site.ID;
            Guid webGuid = SPContext.Current.Web.ID;

            using (SPSite adminSite = new SPSite(siteGuid))
            {
                using (SPWeb web = adminSite.OpenWeb(webGuid))
                {
                    SPList imgListPos = web.Lists[cfg.ImageList];

                    // Set before the writes below and reset at the end; if an exception comes in
                    // between, the reset is skipped and the web is disposed by the using block.
                    web.AllowUnsafeUpdates = true;

                    System.Guid gdlistRef = Guid.Empty;
                    try
                    {
                        // The Guid constructor throws on text that is not a GUID; the empty catch
                        // leaves Guid.Empty, which sends the value to the lookup by title.
                        gdlistRef = new Guid(cfg.WikiLocation);
                    }
                    catch
                    {
                        //discard - treat as a string
                    }
                    SPList wikiListPos = null;

                    if (gdlistRef == Guid.Empty)
                    {
                        wikiListPos = web.Lists[cfg.WikiLocation];
                    }
                    else
                    {
                        wikiListPos = web.Lists[gdlistRef];
                    }

                    // Example: title "My Spec" gives "My+Spec.aspx"; with three parts, part 2
                    // gives "My+Spec_2.aspx".
                    string relativeUrl = string.Format("{0}.aspx", HttpUtility.UrlEncode(cfg.WikiPageTitle));

                    if (numberOfDocumentsComplete > 1)
                    {
                        relativeUrl = string.Format("{0}_{1}.aspx", HttpUtility.UrlEncode(cfg.WikiPageTitle), documentNumber);
                    }

                    string wikiPageUrl = string.Format("{0}/{1}",wikiListPos.RootFolder.ServerRelativeUrl,relativeUrl);

                    // An existing page at the same URL is deleted first, so importing the same
                    // file again replaces its pages.
                    if (web.GetFile(wikiPageUrl).Exists)
                    {
                        wikiListPos.RootFolder.Files.Delete(wikiPageUrl);
                    }

                    SPListItem newPageItem = CreateWikiPage(wikHtmlDocument,cfg, web, relativeUrl, wikiPageUrl);
                    // referencedByWebGuid added for 17215 wikipages captions not displayed within tabbed "references" view
                    string referencedByWebGuid = null;
                    //fetch parent to check for possible references
                    if (newPageItem != null && newPageItem.ParentList != null)
                    {
                        List<LookupValue> lists = WordImportConfig.GetLists(newPageItem.ParentList);
                        foreach (LookupValue item in lists)
                        {
                            if (item.Text.Equals(imgListPos.Title) && item.Description.Equals("Referenced"))
                            {
                                if (s_log.IsDebugEnabled)
                                    s_log.Debug(String.Format("{0} is referenced",imgListPos.Title));
                              
                                referencedByWebGuid = newPageItem.ID.ToString();
                                break;
                            }

                        }
                    }
                    // Images are uploaded after the page exists because the subfolder name can
                    // depend on the new item's ID; the page content is then saved again with the
                    // rewritten image URLs.
                    HandleImageImport(ref wikHtmlDocument, xmlDoc, cfg, web, imgListPos, referencedByWebGuid);
                    UpdateWikiListItemContent(newPageItem,wikHtmlDocument, web);
                    encodedPageUrl = newPageItem["ServerUrl"].ToString();
                    if (s_log.IsDebugEnabled)
                    {
                        s_log.Debug(string.Format("{0} added as document<br>", cfg.WikiPageTitle));
                    }

                    web.AllowUnsafeUpdates = false;
                }
            }
            return encodedPageUrl;
        }

        /// <summary>
        /// Uploads the extracted images into the image library, optionally into a subfolder.
        /// </summary>
        /// <param name="wikHtmlDocument"></param>
        /// <param name="xmlDocument"></param>
        /// <param name="cfg"></param>
        /// <param name="web"></param>
        /// <param name="imageList"></param>
        /// <param name="subfoldername"></param>
        private void HandleImageImport(ref string wikHtmlDocument, XmlDocument xmlDocument,
            WordImportConfig cfg,SPWeb web,SPList imageList, string subfoldername)
        {
            // Uploads each extracted image found in the temp folder and replaces its src text in
            // the markup with the library URL, which the caller gets back through the ref
            // parameter.
            List<string> imgs = GetImages(xmlDocument);
            if (s_log.IsDebugEnabled)
                s_log.Debug(string.Format("{0} images  have been extracted<br>", imgs.Count));
            if (imgs.Count > 0 && !String.IsNullOrEmpty(subfoldername))
            {
                // Created only when there are images; the same encoded name is used in the image
                // URLs below, so folder and URLs match.
                SPFolder folder = imageList.RootFolder.SubFolders.Add(HttpUtility.UrlEncode(subfoldername));
                folder.Update();
                s_log.Debug(string.Format("Created subfolder {0}", folder.ServerRelativeUrl));
            }
            
            for (int i = 0; i < imgs.Count; i++)
            {

                string imagePath = cfg.TempDir + imgs[i];
                // An image missing from the temp folder is skipped, and its src stays unchanged in
                // the markup.
                if (imgs[i] != null && System.IO.File.Exists(imagePath))
                {
                    using (FileStream fStreamPar = System.IO.File.Open(imagePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        byte[] imgBuffer = new byte[fStreamPar.Length];
                        fStreamPar.Read(imgBuffer, 0, imgBuffer.Length);
                        string imgWebUrl = string.Empty;

                        if (string.IsNullOrEmpty(subfoldername))
                        {
                            // Example: src "img1.png" into a library with root folder "Images"
                            // gives "<web url>/Images/img1.png".
                            imgWebUrl = string.Format("{0}/{1}/{2}", web.Url, imageList.RootFolder.Url, imgs[i]);
                        }
                        else
                        {
                            imgWebUrl = string.Format("{0}/{1}/{2}/{3}", web.Url, imageList.RootFolder.Url, HttpUtility.UrlEncode(subfoldername), imgs[i]);
                        }
                        s_log.Debug(string.Format("Adding image {0} into {1}",imgs[i],imgWebUrl));
                        try
                        {
                            SPFile file = web.Files.Add(imgWebUrl, imgBuffer);
                            file.Update();
                        }
                        catch (SPException e)
                        {
                            s_log.Info(e.Message);
                        }
                        catch (Exception e)
                        {
                            throw e;
                        }
                        // Replace swaps every occurrence of the src text in the markup, including
                        // text outside img tags that matches it.
                        wikHtmlDocument = wikHtmlDocument.Replace(imgs[i], imgWebUrl);
                    }
                }
                    
            }
        }

        /// <summary>
        /// On a publishing web it adds a publishing page that uses the EnterpriseWiki.aspx layout
        /// from the master page gallery and puts the markup in PublishingPageContent; there the
        /// wiki list from "list" is not used. Otherwise it creates a wiki page at the
        /// server-relative path in the wiki list and sets WikiField.
        /// </summary>
        private SPListItem CreateWikiPage(string wikHtmlDocument, WordImportConfig cfg, SPWeb web, string fileName, string serverRelativeFilePath)
        {
            if (PublishingWeb.IsPublishingWeb(web))
            {
                var site = new PublishingSite(web.Site);
                var publishingLayoutPageName = "EnterpriseWiki.aspx";
                var layoutLocation = string.Format("{0}/_catalogs/masterpage/{1}", web.Url, publishingLayoutPageName);
                var pageLayout = site.PageLayouts[layoutLocation];
                var newPage = PublishingWeb.GetPublishingWeb(web).GetPublishingPages().Add(fileName, pageLayout);
                newPage.Title = cfg.WikiPageTitle;
                newPage.ListItem["PublishingPageContent"] = wikHtmlDocument;
                newPage.Update();

                return newPage.ListItem;
            }
            else
            {
                System.Guid gdlistRef = Guid.Empty;
                try
                {
                    gdlistRef = new Guid(cfg.WikiLocation);
                }
                catch
                {
                    //discard - treat as a string
                }
                 
                SPList wikiListPos = null;
                if (gdlistRef == Guid.Empty)
                {
                    wikiListPos = web.Lists[cfg.WikiLocation];
                }
                else
                {
                    wikiListPos = web.Lists[gdlistRef];
                }

                // create the wiki page
                SPFile file = SPUtility.CreateNewWikiPage(wikiListPos,serverRelativeFilePath);

                // access the item behind the file
                SPListItem newPageItem = file.Item;

                // update the item's properties
                newPageItem[SPBuiltInFieldId.WikiField] = wikHtmlDocument;

                // Saves the item without adding a new version.
                newPageItem.UpdateOverwriteVersion();

                return newPageItem;
            }
        }

        /// <summary>
        /// Writes the markup to the same field that CreateWikiPage chose, the publishing content or
        /// the wiki field, and saves the item again through a normal Update.
        /// </summary>
        public void UpdateWikiListItemContent(SPListItem wikiListItem, string wikHtmlDocument,  SPWeb web)
        {
            if (PublishingWeb.IsPublishingWeb(web))
            {
                wikiListItem["PublishingPageContent"] = wikHtmlDocument;
            }
            else
            {
                wikiListItem[SPBuiltInFieldId.WikiField] = wikHtmlDocument;
            }

            wikiListItem.Update();
        }
        /// <summary>
        /// Returns the root folder of the list named by the "list" GUID, or null when the parameter
        /// is missing; unlike HandleImport, a value that is not a GUID throws here.
        /// </summary>
        protected SPFolder GetFolder()
        {
            string listId = Request.Params["list"];
            if (!string.IsNullOrEmpty(listId))
            {
                SPWeb web = SPContext.Current.Web;
                SPList list = web.Lists[new System.Guid(listId)];
                return list.RootFolder;
            }
            else
            {
                return null;
            }
        }
    }
}
