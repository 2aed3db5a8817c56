/*
 * Configures Word import for a SharePoint list by keeping a table that maps Word styles to CSS
 * names, plus options for stripping cover pages, headers and footers, and tables of contents, and
 * a split option. All of it is stored in the property bag of the root folder of the list whose
 * GUID arrives in the "list" request parameter. The working copy of the mappings lives in
 * ViewState["Mappings"]. InitConfig loads it on the first request, the grid handlers change it,
 * and WriteStyles or DeleteStyle push changes back to the folder. Uploading a Word document lists
 * its paragraph styles as candidates in ViewState["Data"] and gridTemplate, and btTake_Clicked
 * merges the checked candidates into the mappings.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Aspose.Words;
using Aspose.Words.Saving;
using BrineRia.SharePointExtensions.Galleries;



namespace BrineRia.SharePointExtensions.Wiki.Import.Word
{
    public class ImportConfigPage : BaseSettingsPage
    {
        /// <summary>
        /// The strip drop-downs carry the integer value of a StripMode as their item values.
        /// InitConfig selects the stored value and DropDown_Changed parses it back.
        /// </summary>
        protected Label lblStripFooter;
        protected DropDownList ddlStripFooter;
        protected Label lblStripTOC;
        protected DropDownList ddlStripTOC;
        protected Label lblRemoveCover;
        protected DropDownList ddlStripCover;
        /// <summary>
        /// Item values are integer SplitValue values, read by InitConfig and written by
        /// ddlSplitValue_Changed.
        /// </summary>
        protected DropDownList ddlSplitValue;
        protected Panel divImportStyles;
        protected FileUpload fuCheckStyles;
        protected Button btCheck;
        protected Label lblMessage;
        protected ImageButton btTake;
        /// <summary>
        /// Shows candidate styles from an uploaded document. Each row has a "RowLevelCheckBox" and
        /// a data key holding the candidate's Id.
        /// </summary>
        protected GridView gridTemplate;
        /// <summary>
        /// Shows the saved mappings. Its data key is the StyleMapping Id, which the edit and delete
        /// handlers use to find entries in ViewState.
        /// </summary>
        protected GridView gvMapping;
        protected Label lblError;
        protected Button btAdd;

        #region Eventhandler

     
        //Create/Read Mapping Data
        protected void Page_Load(object sender, EventArgs e)
        {
            // Setup runs only on the first request. Postbacks rely on ViewState for the mappings
            // and the sort state.
            if (!IsPostBack)
            {
                this.InitConfig();
                // If there are no stored mappings, nothing is bound, because BindGridViewMapping
                // skips empty lists.
                this.BindGridViewMapping(this.ViewState["Mappings"] as List<StyleMapping>);

                //sorting: default
                this.ViewState["SortDirection"] = "Ascending";
                // ReSortList reads this key with ToString, so it must be set before any sort or
                // edit runs.
                this.ViewState["SortExpression"] = "WordStyleName";


                #region get Attributes
                string defaultAttributeListID = Request.Params["list"];
                // Without a list id, GetFolder returns null and the mapping grid and upload panel
                // are disabled. Nothing is then read from or written to a property bag.
                if (String.IsNullOrEmpty(defaultAttributeListID))
                {
                    lblError.Text = "List-ID is not given as param";
                    gvMapping.Visible = false;
                    divImportStyles.Enabled = false;
                }

                #endregion

                //sorting
                ReSortList();
            }
        }

        /// <summary>
        /// Persists the full mapping list to the list's root folder and mirrors it in ViewState.
        /// The ViewState copy is updated even when no list id is given. A non-GUID "list" value
        /// makes the Guid constructor throw.
        /// </summary>
        protected void WriteStyles(List<StyleMapping> mappings)
        {
            string defaultAttributeListID = Request.Params["list"];
            if (!String.IsNullOrEmpty(defaultAttributeListID))
            {
                SPWeb oWebsite = SPContext.Current.Web;
                SPList parentList = oWebsite.Lists[new Guid(defaultAttributeListID)];
                PropertyTool.WriteStylesIntoPropertyBag(mappings, parentList.RootFolder);
            }
            ViewState["Mappings"] = mappings;
        }

        /// <summary>
        /// Removes one mapping from the stored property bag. The caller passes the list that
        /// already lacks the entry, and that list becomes the new ViewState copy.
        /// </summary>
        protected void DeleteStyle(StyleMapping mapping, List<StyleMapping> allMappingAfterwards)
        {
            string defaultAttributeListID = Request.Params["list"];
            if (!String.IsNullOrEmpty(defaultAttributeListID))
            {
                SPWeb oWebsite = SPContext.Current.Web;
                SPList parentList = oWebsite.Lists[new Guid(defaultAttributeListID)];
                PropertyTool.DeleteStylesIntoPropertyBag(mapping, parentList.RootFolder);
            }
            ViewState["Mappings"] = allMappingAfterwards;
        }

        /// <summary>
        /// Returns one more than the largest Id, or 1 for an empty list. For example, Ids 3 and 7
        /// give 8. Gaps left by deletions are not reused.
        /// </summary>
        protected int GetNewID(List<StyleMapping> list)
        {
            int newId = 0;
            foreach (StyleMapping entry in list)
            {
                if (entry.Id > newId) newId = entry.Id;
            }
            newId++;
            return newId;
        }

        /// <summary>
        /// Falls back to an empty Hashtable when no list id is given, so the PropertyTool reads in
        /// InitConfig still get a bag to read.
        /// </summary>
        protected Hashtable GetPropBag()
        {
            SPFolder folder = GetFolder();
            if (folder != null)
            {
                return folder.Properties;
            }
            else
            {
                return new Hashtable();
            }
        }

        /// <summary>
        /// Resolves the list from the "list" GUID in the current web and returns its root folder,
        /// or null when the parameter is missing or empty.
        /// </summary>
        protected SPFolder GetFolder()
        {
            string defaultAttributeListID = Request.Params["list"];
            if (!String.IsNullOrEmpty(defaultAttributeListID))
            {
                SPWeb oWebsite = SPContext.Current.Web;
                SPList parentList = oWebsite.Lists[new Guid(defaultAttributeListID)];
                return parentList.RootFolder;
            }
            return null;
        }
        #endregion


        #region Model

        protected void InitConfig()
        {
            // The property bag is read only when ViewState has no list yet, so later postbacks
            // keep any unsaved edits, such as rows added with btAdd.
            List<StyleMapping> mappings = this.ViewState["Mappings"] as List<StyleMapping>;
            if (mappings == null)
            {
                mappings = PropertyTool.ReadStylesFromPropertyBag(GetFolder());
                this.ViewState["Mappings"] = mappings;
            }

            // Each drop-down is selected by the stored enum's integer value as a string, so that
            // value must match one of the items' values.
            this.ddlStripCover.SelectedValue = ((int)PropertyTool.ReadStripInfo(GetPropBag(), StripProperty.Coverpage)).ToString();
            this.ddlStripFooter.SelectedValue = ((int)PropertyTool.ReadStripInfo(GetPropBag(), StripProperty.HeaderFooter)).ToString();
            this.ddlStripTOC.SelectedValue = ((int)PropertyTool.ReadStripInfo(GetPropBag(), StripProperty.TOC)).ToString();
            this.ddlSplitValue.SelectedValue = ((int)PropertyTool.ReadSplitInfo(GetPropBag())).ToString();
        }

        /// <summary>
        /// Binds only when there is at least one entry. For an empty or null list the grid keeps
        /// whatever it was bound to before.
        /// </summary>
        protected void BindGridViewMapping(List<StyleMapping> list)
        {
            if (list == null) list = new List<StyleMapping>();


            if (list.Count > 0)
            {
                this.gvMapping.DataSource = list;
                this.gvMapping.DataBind();
            }
        }
        #endregion

        #region ViewHandler

        //Grid View Mapping Control
        protected void gvMapping_RowDeleting(object sender, GridViewDeleteEventArgs e)
        {
            // The GridView supplies the Id through e.Keys, taken from its DataKeyNames.
            GridViewRow row = gvMapping.Rows[e.RowIndex];

            List<StyleMapping> mapping = this.ViewState["Mappings"] as List<StyleMapping>;

            // Get the ID field from the GridView
            int id = int.Parse(e.Keys[0].ToString());

            // If the Id is not found in the ViewState list, nothing is persisted and an error is
            // shown instead.
            StyleMapping mappingToDelete = mapping.Where(w => w.Id == id).FirstOrDefault();

            if (mappingToDelete != null)
            {
                // The entry is removed from the in-memory list first, so DeleteStyle stores the
                // already shortened list in ViewState.
                mapping.Remove(mappingToDelete);


                this.DeleteStyle(mappingToDelete, mapping);

                this.BindGridViewMapping(mapping);
            }
            else
            {
                lblError.Text = "Could not delete style";
            }
        }

        protected void gvMapping_RowEditing(object sender, GridViewEditEventArgs e)
        {
            // The clicked row's Id is looked up again in a freshly sorted list, so that the edit
            // index matches the order in which ReSortList rebinds the grid. If FindIndex gives -1,
            // no row enters edit mode.
            int id = (int)gvMapping.DataKeys[e.NewEditIndex].Value;
            List<StyleMapping> mapping = ReSortList();
            gvMapping.EditIndex = mapping.FindIndex(w => w.Id == id);
            BindGridViewMapping(mapping);
        }

        protected void gvMapping_RowUpdating(object sender, GridViewUpdateEventArgs e)
        {
            // Clears earlier messages so that only this update's outcome is shown.
            lblError.Text = string.Empty;
            List<StyleMapping> mappings = this.ViewState["Mappings"] as List<StyleMapping>;

            // Get the ID field from the GridView
            int id = int.Parse(e.Keys[0].ToString());
            StyleMapping styleToUpdate = mappings.Where(w => w.Id == id).FirstOrDefault();

            // Get the current GridView row based on RowIndex
            int wID = Convert.ToInt32(gvMapping.DataKeys[e.RowIndex].Value.ToString());
            // In edit mode the grid renders TextBoxes. Cell 0 holds the title and cell 2 holds the
            // CSS name. Only these two fields are taken from the form.
            GridViewRow row = this.gvMapping.Rows[e.RowIndex];
            
            //Get the data entered in the first column
            TextBox txtTitle = (TextBox)row.Cells[0].Controls[0];
            // The cell index is tied to the grid's column order, so reordering columns changes
            // which value lands in CSSName.
            TextBox txtCSSName = (TextBox)row.Cells[2].Controls[0];

            // Update the columns in the row accordingly
            styleToUpdate.CSSName = txtCSSName.Text;
            // The object is changed in place inside the ViewState list, so WriteStyles below
            // persists it together with all other entries.
            styleToUpdate.Title = txtTitle.Text;


            // Reset the edit index.
            this.gvMapping.EditIndex = -1;

            // Rebind the GridView Control
            this.WriteStyles(mappings);
            // EditIndex is reset before rebinding, so the grid comes back read-only.
            this.BindGridViewMapping(mappings);
        }

        protected void gvMapping_RowCancelingEdit(object sender, GridViewCancelEditEventArgs e)
        {
            // Discards the edits by rebinding the unchanged ViewState list.
            gvMapping.EditIndex = -1;
            BindGridViewMapping(this.ViewState["Mappings"] as List<StyleMapping>);
        }
        #endregion

        #region SortingHandler

        //Sorting functions
        protected void gvMapping_Sorting(object sender, GridViewSortEventArgs e)
        {
            // The sort expression must be one of WordStyleName, OriginFile, CSSName or Title.
            // ReSortList binds nothing for any other value.
            this.ViewState["SortExpression"] = e.SortExpression.ToString();

            SortDirection sort = System.Web.UI.WebControls.SortDirection.Ascending;

            // Toggles the direction. A stored "Ascending" becomes Descending, and anything else,
            // including no value, becomes Ascending.
            if (this.ViewState["SortDirection"] != null && this.ViewState["SortDirection"].ToString().Equals("Ascending"))
                sort = SortDirection.Descending;

            this.ViewState["SortDirection"] = sort.ToString();

            List<StyleMapping> toReturn = ReSortList();
            this.ViewState["Mappings"] = toReturn;
        }

        /// <summary>
        /// Sorts the ViewState mappings by the stored expression and direction, binds the result
        /// and returns it. Page_Load, Sorting and RowEditing all call it, so the grid order always
        /// follows the stored sort state.
        /// </summary>
        private List<StyleMapping> ReSortList()
        {
            //read in inverse order (descending is default)
            SortDirection sortDir = SortDirection.Descending;

            // Any stored value other than "Ascending" counts as Descending. The resolved value is
            // written back, so a missing entry becomes "Descending".
            if (this.ViewState["SortDirection"] != null && this.ViewState["SortDirection"].ToString().Equals("Ascending"))
                sortDir = SortDirection.Ascending;


            List<StyleMapping> mappings = this.ViewState["Mappings"] as List<StyleMapping>;
            List<StyleMapping> toReturn = null;
            

            this.ViewState["SortDirection"] = sortDir.ToString();

            // This throws if SortExpression was never stored, which is why Page_Load sets it on
            // the first request.
            string sortExpression = this.ViewState["SortExpression"].ToString();

            if (mappings != null)
            {
                // Ordering uses the default string comparer on the chosen property. For example,
                // WordStyleName ascending puts "Heading 1" before "Normal".
                if (sortExpression.Equals("WordStyleName"))
                {
                    if (sortDir == SortDirection.Ascending)
                    {
                        toReturn = mappings.OrderBy(w => w.WordStyleName).ToList();
                    }
                    else
                    {
                        toReturn = mappings.OrderByDescending(w => w.WordStyleName).ToList();
                    }
                }
                else if (sortExpression.Equals("OriginFile"))
                {
                    if (sortDir == SortDirection.Ascending)
                    {
                        toReturn = mappings.OrderBy(w => w.OriginFile).ToList();
                    }
                    else
                    {
                        toReturn = mappings.OrderByDescending(w => w.OriginFile).ToList();
                    }
                }
                else if (sortExpression.Equals("CSSName"))
                {
                    if (sortDir == SortDirection.Ascending)
                    {
                        toReturn = mappings.OrderBy(w => w.CSSName).ToList();
                    }
                    else
                    {
                        toReturn = mappings.OrderByDescending(w => w.CSSName).ToList();
                    }
                }
                else if (sortExpression.Equals("Title"))
                {
                    if (sortDir == SortDirection.Ascending)
                    {
                        toReturn = mappings.OrderBy(w => w.Title).ToList();
                    }
                    else
                    {
                        toReturn = mappings.OrderByDescending(w => w.Title).ToList();
                    }
                }

                // Null here means either that there are no mappings or that the sort expression is
                // unknown. In both cases the grid is left as it was.
                if (toReturn != null)
                {
                    this.BindGridViewMapping(toReturn);
                }
            }

            return toReturn;
        }
        #endregion


        protected void btAdd_Clicked(object sender, EventArgs e)
        {
            // The new blank entry exists only in ViewState until a row update calls WriteStyles.
            List<StyleMapping> list = this.ViewState["Mappings"] as List<StyleMapping>;

            // The Id is taken from the current list, so it is one more than the largest existing
            // Id.
            list.Add(new StyleMapping() { Id = GetNewID(list) });

            BindGridViewMapping(list);
        }

        protected void btTake_Clicked(object sender, EventArgs e)
        {
            // Conflict messages are appended to lblError below, so it is cleared first.
            lblError.Text = string.Empty;
            try
            {
                List<StyleMapping> mappings = this.ViewState["Mappings"] as List<StyleMapping>;
                if (mappings == null) mappings = new List<StyleMapping>();

                List<StyleMapping> data = this.ViewState["Data"] as List<StyleMapping>;

                // Each checked row's data key identifies a candidate in ViewState["Data"], which
                // btCheck_Clicked filled from the uploaded document.
                for (int i = 0; i < gridTemplate.Rows.Count; i++)
                {
                    CheckBox cb = gridTemplate.Rows[i].FindControl("RowLevelCheckBox") as CheckBox;
                    if (cb.Checked)
                    {
                        // Candidate Ids start at 10000 when a document is checked. Here they are
                        // replaced by GetNewID, so stored Ids continue from the existing mappings.
                        int ival = int.Parse(gridTemplate.DataKeys[i].Value.ToString());
                        StyleMapping styleChecked = data.Where(w => w.Id == ival).FirstOrDefault();
                        data.Remove(styleChecked);

                        StyleMapping existingMapping = null;
                        if (mappings.Count > 0)
                        {
                            // Matching ignores case and entries without a Word style name. For
                            // example, "heading 1" conflicts with a stored "Heading 1".
                            existingMapping = mappings.Where(w => !String.IsNullOrEmpty(w.WordStyleName) && w.WordStyleName.ToLower().Equals(styleChecked.WordStyleName.ToLower())).FirstOrDefault();
                        }

                        if (existingMapping == null)
                        {
                            styleChecked.Id = GetNewID(mappings);
                            mappings.Add(styleChecked);
                        }
                        else
                        {
                            // On a conflict the candidate is not added and the existing entry is
                            // kept unchanged. Each conflict adds its own message.
                            lblError.Text += " Conflict: one or more styles exist already: " + existingMapping.Title + "/" + existingMapping.WordStyleName;
                        }
                    }
                }

                lblMessage.Text = string.Empty;

                this.ViewState["Data"] = null;
                this.ViewState["Mappings"] = data;
                // Persists the merged list to the property bag and shows it in the mapping grid.
                this.WriteStyles(mappings);
                this.BindGridViewMapping(mappings);

                // Empties the candidate grid so that taken styles cannot be added a second time.
                gridTemplate.DataSource = null;
                gridTemplate.DataBind();
            }
            catch (Exception ex)
            {
                // Any failure during the merge is shown as the full exception text.
                lblError.Text = ex.ToString();
            }
        }

        //Re-use the Mapping information from Site-Collection Admin Tool, Apply: Insert into Styles 
        private void AppendStyleMappingInfo(StyleMapping existing, StyleMapping append)
        {
            // Adds a title to a parenthesised list at the end of the existing title. "Heading 1"
            // plus "H1" gives "Heading 1 (H1)". Then adding "X" drops the closing bracket and
            // gives "Heading 1 (H1,X)". A title that starts with "(" takes the else branch,
            // because IndexOf must be greater than 0.
            string title = existing.Title;
            if (title.IndexOf("(") > 0)
            {
                title = title.Substring(0, title.Length - 1);
                title += String.Format(",{0})", append.Title);
            }
            else
            {
                title += String.Format(" ({0})", append.Title);
            }
            existing.Title = title;
        }
        
        //Upload+Parse Input
        protected void btCheck_Clicked(object sender, EventArgs e)
        {
            // The file name is kept in ViewState. The candidates record it as OriginFile.
            this.ViewState["File"] = this.fuCheckStyles.FileName;
            List<StyleMapping> mappings = this.ViewState["Mappings"] as List<StyleMapping>;

            lblMessage.Text = string.Empty;
            if (string.IsNullOrEmpty(this.fuCheckStyles.FileName))
            {
                lblMessage.Text = "No file selected";
                return;
            }
        #region Take Input
            // Every upload gets its own random folder under the system temp path, and both the
            // document and its exported images are written there.
            string tempWorkDirectory = Path.GetTempPath() + Path.GetRandomFileName() + Path.DirectorySeparatorChar;
            try
            {
                string uploadedWorkDocument = tempWorkDirectory + fuCheckStyles.FileName;
                // The folder is created and the file saved under elevated privileges, so the
                // identity used for the file system write is the application pool's rather than
                // the current user's.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    ImportPage.CreateWorkingDirectoryRoot(tempWorkDirectory);
                    this.fuCheckStyles.SaveAs(uploadedWorkDocument);
                });
            }
            catch (Exception ex)
            {
                // If saving fails, the method stops before any parsing is done.
                this.lblError.Text = ex.Message;
                return;
            }

            string file = tempWorkDirectory + fuCheckStyles.FileName;
        #endregion

        #region Parse File with Wor2Wiki, get List of Styles from output

            //Peak into the code and use the import facility;
            //But do not write the CSS
            Word2WikiImporter importer = null;

            //Aspose Helper Variables
            HtmlSaveOptions options;
            try
            {
                

                //Init Settings
                options = new HtmlSaveOptions();
                // The HTML uses an internal style sheet, and images go to the same temp folder.
                options.CssStyleSheetType = CssStyleSheetType.Internal;
                options.ImagesFolder = tempWorkDirectory;

                //Import related
                importer = new Word2WikiImporter(new WordImportConfig()
                {
                    ImportAsOnePage = true,
                    WikiLocation = "",
                    DocumentSaveOptions = options,
                    WordDocument = new FileStream(file, FileMode.Open),
                    TempDir = tempWorkDirectory
                });
                // The document is imported as a single page into an empty wiki location. Only the
                // importer's TargetDocuments are used below.
                importer.DoImport();
                string resultString = string.Empty;

            }
            catch (Exception ex)
            {
                this.lblMessage.Text = ex.Message;
                return;
            }
        #endregion

            // If the importer produced no documents, the user is told and no candidates are bound.
            if (importer != null && importer.TargetDocuments != null)
            {
                int prefix = 0;
                // Candidate Ids start at 10000 and increase by one for each paragraph style.
                int newId = 10000;
                //This has several purposes
                //1. Get information about which styles exist
                //2. if extra data exists for this styles it is prefilled (style name, title etc)

                for (int i = 0; i < importer.TargetDocuments.Count; i++)
                {
                    Document docTarget = importer.TargetDocuments[i];

                  Hashtable unlinkedStyles = new Hashtable();


                  // The cover page, table of contents, headers and footers are removed before the
                  // chunk is saved and the styles are read.
                  AsposeHelper.RemoveCoverpage(ref docTarget);
                  AsposeHelper.RemoveTableOfContents(docTarget, 0);
                  AsposeHelper.StripFooterHeader(docTarget);

                  //Save Chunk 
                  HtmlSaveOptions tmpOptions = new HtmlSaveOptions();
                  tmpOptions.CssStyleSheetType = CssStyleSheetType.Internal;
                  tmpOptions.ImagesFolder = tempWorkDirectory;


                  prefix = prefix + 1;
                  // Chunk files are numbered from 1, for example "rq_onepage1.html", inside the
                  // temp folder.
                  string tmpFileChunk = tempWorkDirectory + "rq_onepage" + prefix + ".html";
                  docTarget.Save(tmpFileChunk, tmpOptions);

                  //Take Styles and suggest
                  foreach (Aspose.Words.Style aStyle in docTarget.Styles)
                  {
                      string ssStyleName = aStyle.Name;
                      if (!aStyle.LinkedStyleName.Equals(string.Empty))
                      {
                          if (unlinkedStyles[ssStyleName] == null)
                          {
                              unlinkedStyles.Add(ssStyleName, aStyle.LinkedStyleName);
                          }
                          else
                          {
                              if (unlinkedStyles[ssStyleName].ToString() != string.Empty)
                              {
                                  unlinkedStyles[ssStyleName] = aStyle.LinkedStyleName;
                              }
                          }
                      }
                  }
                  List<StyleMapping> data = new List<StyleMapping>();

                  // Only paragraph styles become candidates. Title and Word style name both start
                  // as the style name, with an empty CSS name.
                  IEnumerable<Aspose.Words.Style> styles = docTarget.Styles.OfType<Aspose.Words.Style>().Where(w => w.Type == StyleType.Paragraph);
                  foreach (Aspose.Words.Style sourceStyle in styles)
                  {
                      StyleMapping dataEntry = new StyleMapping()
                      {
                          Id = newId,
                          Title = sourceStyle.Name,
                          WordStyleName = sourceStyle.Name,
                          CSSName = string.Empty,
                          OriginFile = fuCheckStyles.FileName,
                      };
                      data.Add(dataEntry);
                      newId++;
                  }

                  //Enhance data
                  foreach (Aspose.Words.Style s in docTarget.Styles)
                  {
                      // A non-paragraph style that links to a candidate renames that candidate's
                      // title to its own name without the last word. For example, "Heading 1 Char"
                      // linked to "Heading 1" sets the title to "Heading 1". A name without an
                      // inner space is used whole.
                      if (s.Type != StyleType.Paragraph)
                      {
                          // Matching is exact on Title, which at this point still equals the
                          // paragraph style name, unless an earlier rename in this same loop
                          // changed it.
                          IEnumerable<StyleMapping> style = data.Where(w => w.Title.Equals(s.LinkedStyleName));
                          if (style.Count() > 0)
                          {
                              string titlePart = s.Name;
                              if (titlePart.IndexOf(" ") > 0)
                              {
                                  titlePart = titlePart.Substring(0, titlePart.LastIndexOf(" ")).Trim();
                              }
                              foreach (StyleMapping entry in style)
                              {
                                  entry.Title = titlePart;
                              }
                          }
                      }
                  }


                    this.gridTemplate.DataSource = data;
                    gridTemplate.DataBind();
                    // The candidates are kept in ViewState so that btTake_Clicked can find the
                    // checked rows by Id on the next postback.
                    this.ViewState["Data"] = data;

                    //only the first document is inspected
                    break;
                }

            }
            else
            {
                this.lblMessage.Text = "Error: no documents could be extracted";
            }
        }

        /// <summary>
        /// Saves the split option as soon as the selection changes. If the value does not parse,
        /// TryParse yields 0 and that value is written.
        /// </summary>
        protected void ddlSplitValue_Changed(object sender, EventArgs e)
        {
            if (ddlSplitValue != null)
            {
                if (ddlSplitValue.SelectedIndex >= 0)
                {
                    int selected = -1;
                    int.TryParse(ddlSplitValue.SelectedValue, out selected);
                    SplitValue val = (SplitValue)selected;
                    PropertyTool.WriteSplitInfo(GetFolder(), val);
                }
            }
        }

        /// <summary>
        /// Handles all three strip drop-downs. The sender decides which StripProperty is written,
        /// and any other sender throws.
        /// </summary>
        protected void DropDown_Changed(object sender, EventArgs e)
        {
            StripProperty prop = StripProperty.Coverpage;
            if (sender == this.ddlStripCover)
            {
                prop = StripProperty.Coverpage;
            }
            else if (sender == this.ddlStripFooter)
            {
                prop = StripProperty.HeaderFooter;
            }
            else if (sender == this.ddlStripTOC)
            {
                prop = StripProperty.TOC;
            }
            else
            {
                throw new InvalidDataException("Invalid call from sender " + sender);
            }
            DropDownList ddl = sender as DropDownList;
            if (ddl != null)
            {
                int isel = -1;
                // If the value does not parse, TryParse sets isel to 0, so StripMode 0 is written.
                int.TryParse(ddl.SelectedValue, out isel);
                StripMode selected = (StripMode)isel;
                // Without a list id, GetFolder returns null, and that null is what PropertyTool
                // receives.
                PropertyTool.WriteStripInfo(GetFolder(), prop,selected);
            }
        }
    }
}
