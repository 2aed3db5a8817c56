/*
 * Lets a user edit a CAML query (a Where tree plus an OrderBy list) and a set of view fields for
 * the list in the current SharePoint context. On the first request, ProcessQueryString stores the
 * list URL, three flags and the starting query and view XML in view state and hidden fields. The
 * Load methods then parse that XML into the list boxes, drop-downs and the tvWhere tree. On later
 * postbacks, OnLoad reloads _list before the click and change handlers rearrange those controls.
 * The dialog's OK button validates the tree, writes the controls back into qbQuery and qbView, and
 * registers a startup script that calls HandleOkClicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;


namespace BrineRia.SharePointExtensions.Pages
{
    /// <summary>
    /// Code-behind for the query builder dialog; the protected control fields below are bound to
    /// the page markup by their IDs, and all state that must survive a postback lives in view
    /// state, hidden fields or the controls themselves.
    /// </summary>
    public class QueryBuilderPage : Page
    {
        /// <summary>
        /// Reused for web resource URLs and every startup script registration; _type is the type
        /// key passed with each registration.
        /// </summary>
        ClientScriptManager _csm;
        Type _type;

        /// <summary>
        /// Stays null until OnLoad sets it, on first requests and postbacks alike; the event
        /// handlers run after OnLoad in the page lifecycle, so they can read it.
        /// </summary>
        SPList _list = null;

        /// <summary>
        /// Re-entrancy flag for SetEditControls, so that control changes made inside it cannot run
        /// it again while it is still working.
        /// </summary>
        bool _settingControls = false;

        /// <summary>
        /// Reads through _list, so it can only be used once OnLoad has assigned the list.
        /// </summary>
        Guid _webId { get { return _list.ParentWeb.ID; } }

        protected Literal dialogTitle;
        protected ScriptLink ScriptLink1;
        protected ScriptLink ScriptLink3;
        protected ScriptLink ScriptLink4;
        protected ScriptLink ScriptLink2;
        protected FormDigest FormDigest1;
        protected Image queryBuilderIcon;
        protected Literal dialogDescription;
        protected HiddenField qbView;
        protected HiddenField qbQuery;
        protected HiddenField qbError;
        protected Panel pnlViewContainer;
        protected ImageButton ibtnViewFieldsMoveLeft;
        protected ImageButton ibtnViewFieldsMoveRight;
        protected ImageButton ibtnViewFieldsMoveUp;
        protected ImageButton ibtnViewFieldsMoveDown;
        protected ListBox lboxPossibleViewFields;
        protected ListBox lboxViewFields;
        protected Panel pnlQueryContainer;
        protected QueryTreeView tvWhere;
        protected ImageButton ibtnWhereMoveUp;
        protected Panel pnlEditAndOr;
        protected Label lblNestType;
        protected DropDownList ddlQueryNestType;
        protected Panel pnlEditPredicate;
        protected DropDownList ddlQueryColumns;
        protected DropDownList ddlQueryComparer;
        protected CheckBox cboxIsUserInput;
        protected TextBox tboxColumnValue;
        protected Button btnOpenEditDialog;
        protected Label lblQuerySaved;
        protected Button btnSaveQuery;
        protected ImageButton ibtnWhereMoveDown;
        protected ImageButton ibtnWhereAddNest;
        protected ImageButton ibtnWhereAddPredicate;
        protected ImageButton ibtnWhereRemove;
        protected ListBox lboxOrderBy;
        protected ImageButton ibtnOrderByMoveUp;
        protected ImageButton ibtnOrderByMoveDown;
        protected ImageButton ibtnOrderByRemove;
        protected ImageButton ibtnOrderByAdd;
        protected DropDownList ddlOrderByColumns;
        protected DropDownList ddlOrderByDirection;

        public QueryBuilderPage()
            : base()
        {
            // Captured once so that OnInit, OkButton_Click and RegisterErrorScript all share the
            // same script manager and type key.
            _csm = this.Page.ClientScript;
            _type = typeof(QueryBuilderPage);
        }

        #region Properties

        /// <summary>
        /// Kept in view state so it survives postbacks; false when never set. Only
        /// ProcessQueryString sets it, on the first request; it controls whether predicates may be
        /// marked as user input.
        /// </summary>
        public bool IsUserInput
        {
            get
            {
                return (ViewState["IsUserInput"] != null) ? (bool)ViewState["IsUserInput"] : false;
            }
            set
            {
                ViewState["IsUserInput"] = value;
            }
        }

        /// <summary>
        /// True when the page edits a query, which shows the Where/OrderBy panel and turns on
        /// validation in OkButton_Click; false by default.
        /// </summary>
        public bool IsQuery
        {
            get
            {
                return (ViewState["IsQuery"] != null) ? (bool)ViewState["IsQuery"] : false;
            }
            set
            {
                ViewState["IsQuery"] = value;
            }
        }


        /// <summary>
        /// True when the page edits view fields, which shows the view panel; false by default.
        /// </summary>
        public bool IsView
        {
            get
            {
                return (ViewState["IsView"] != null) ? (bool)ViewState["IsView"] : false;
            }
            set
            {
                ViewState["IsView"] = value;
            }
        }

        /// <summary>
        /// Empty string when unset; set from the required "list" query-string value and reused in
        /// the field-value dialog script.
        /// </summary>
        public string ListUrl
        {
            get
            {
                return (ViewState["ListUrl"] != null) ? (string)ViewState["ListUrl"] : string.Empty;
            }
            set
            {
                ViewState["ListUrl"] = value;
            }
        }

        #endregion

        #region EventHandlers

        /// <summary>
        /// Moves every selected chosen view field back into the available list. After each removal,
        /// ndx is decremented so the item that shifts into the freed slot is still checked. For
        /// example, with A and B both selected: A is removed at index 0, ndx drops to -1 and the
        /// loop raises it to 0, where B now sits. The available list is re-sorted afterwards.
        /// </summary>
        protected void ibtnViewFieldsMoveLeft_Click(object sender, EventArgs e)
        {
            for (int ndx = 0; ndx < lboxViewFields.Items.Count; ndx++)
            {
                ListItem li = lboxViewFields.Items[ndx];
                if (li.Selected)
                {
                    ndx--;
                    lboxViewFields.Items.Remove(li);
                    lboxPossibleViewFields.Items.Add(li);
                }
            }
            SortFields(lboxPossibleViewFields.Items);
        }

        /// <summary>
        /// Appends the selected available fields to the end of the chosen list in their current
        /// order; the chosen list is not sorted, because its order becomes the order of the view
        /// fields.
        /// </summary>
        protected void ibtnViewFieldsMoveRight_Click(object sender, EventArgs e)
        {
            for (int ndx = 0; ndx < lboxPossibleViewFields.Items.Count; ndx++)
            {
                ListItem li = lboxPossibleViewFields.Items[ndx];
                if (li.Selected)
                {
                    ndx--;
                    lboxPossibleViewFields.Items.Remove(li);
                    lboxViewFields.Items.Add(li);
                }
            }
        }

        /// <summary>
        /// Only the first selected item moves. The check ndx &gt; 0 rules out both the top item and
        /// no selection (-1). The item is removed and reinserted one slot higher, so index 2
        /// becomes index 1.
        /// </summary>
        protected void ibtnViewFieldsMoveUp_Click(object sender, EventArgs e)
        {
            int ndx = lboxViewFields.SelectedIndex;
            if (ndx > 0)
            {
                ListItem li = lboxViewFields.Items[lboxViewFields.SelectedIndex];
                lboxViewFields.Items.Remove(li);

                lboxViewFields.Items.Insert(ndx - 1, li);
            }
        }

        /// <summary>
        /// Rules out no selection and the last item. With three items, the item at index 1 is
        /// removed and reinserted at index 2.
        /// </summary>
        protected void ibtnViewFieldsMoveDown_Click(object sender, EventArgs e)
        {
            int ndx = lboxViewFields.SelectedIndex;
            if (ndx >= 0 && ndx < lboxViewFields.Items.Count - 1)
            {
                ListItem li = lboxViewFields.Items[lboxViewFields.SelectedIndex];
                lboxViewFields.Items.Remove(li);

                lboxViewFields.Items.Insert(ndx + 1, li);
            }
        }

        /// <summary>
        /// Same move-down rule as for the view fields, applied to the sort order; position in
        /// lboxOrderBy is the sort priority written by SaveQuery.
        /// </summary>
        protected void ibtnOrderByMoveDown_Click(object sender, EventArgs e)
        {
            int selectedIndex = lboxOrderBy.SelectedIndex;
            if (selectedIndex >= 0 && selectedIndex < lboxOrderBy.Items.Count - 1)
            {
                ListItem selectedListItem = lboxOrderBy.Items[lboxOrderBy.SelectedIndex];
                lboxOrderBy.Items.Remove(selectedListItem);

                lboxOrderBy.Items.Insert(selectedIndex + 1, selectedListItem);
            }
        }

        /// <summary>
        /// Moves the selected sort field one place earlier; the top item and no selection are
        /// ignored.
        /// </summary>
        protected void ibtnOrderByMoveUp_Click(object sender, EventArgs e)
        {
            int selectedIndex = lboxOrderBy.SelectedIndex;
            if (selectedIndex > 0)
            {
                ListItem selectedListItem = lboxOrderBy.Items[lboxOrderBy.SelectedIndex];
                lboxOrderBy.Items.Remove(selectedListItem);

                lboxOrderBy.Items.Insert(selectedIndex - 1, selectedListItem);
            }
        }

        /// <summary>
        /// Removes the selected sort field and offers its column again in ddlOrderByColumns,
        /// labelled "Title (type)". Hidden fields are not offered again, which matches the load
        /// code: it lists only non-hidden columns as addable. A column that can no longer be found
        /// by internal name is simply dropped.
        /// </summary>
        protected void ibtnOrderByRemove_Click(object sender, EventArgs e)
        {
            int selectedIndex = lboxOrderBy.SelectedIndex;
            if (selectedIndex >= 0)
            {
                ListItem selectedListItem = lboxOrderBy.Items[lboxOrderBy.SelectedIndex];
                lboxOrderBy.Items.Remove(selectedListItem);

                string internalname = selectedListItem.Value;
                SPField field = _list.Fields.GetFieldByInternalName(internalname);
                if (field != null)
                {
                    if (field.Hidden)
                        return;

                    ListItem newListItem = new ListItem();
                    newListItem.Text = field.Title + " (" + field.TypeDisplayName + ")";
                    newListItem.Value = field.InternalName;
                    ddlOrderByColumns.Items.Add(newListItem);
                    SortFields(ddlOrderByColumns.Items);
                }
            }
        }

        /// <summary>
        /// Moves the chosen column from the drop-down into the sort list. The item's text is
        /// rewritten to the field title plus " (ascending)" or " (descending)"; SaveQuery later
        /// reads that suffix to set Ascending, so the text format matters. The "true"/"false"
        /// values compared here come from the items added in OnInit.
        /// </summary>
        protected void ibtnOrderByAdd_Click(object sender, EventArgs e)
        {
            int selectedIndex = ddlOrderByColumns.SelectedIndex;
            if (selectedIndex >= 0)
            {
                ListItem selectedListItem = ddlOrderByColumns.Items[selectedIndex];
                ddlOrderByColumns.Items.Remove(selectedListItem);

                string internalname = selectedListItem.Value;
                SPField field = _list.Fields.GetFieldByInternalName(internalname);
                if (field == null)
                    return;

                selectedListItem.Text = field.Title;

                if (ddlOrderByDirection.SelectedValue.Equals("true"))
                {
                    selectedListItem.Text += " (ascending)";
                }
                else
                {
                    selectedListItem.Text += " (descending)";
                }

                // Clears the previous selection so that the newly added item is the only selected
                // one in the list box.
                if (lboxOrderBy.SelectedIndex > -1)
                {
                    lboxOrderBy.Items[lboxOrderBy.SelectedIndex].Selected = false;
                }
                selectedListItem.Selected = true;
                lboxOrderBy.Items.Add(selectedListItem);
            }
        }

        /// <summary>
        /// Refreshes the edit panels for the selected tree node. Both panels start hidden; a
        /// predicate shows the predicate editor and an And/Or node shows the nest-type editor,
        /// while the root Where shows neither. Other handlers also call this directly to resync the
        /// panels after changing the tree.
        /// </summary>
        protected void tvWhere_SelectedNodeChanged(object sender, EventArgs e)
        {
            pnlEditAndOr.Visible = false;
            pnlEditPredicate.Visible = false;
            cboxIsUserInput.Visible = false;

            QueryTreeNode node = tvWhere.SelectedNode as QueryTreeNode;
            if (node != null)
            {
                // The predicate editor opens only when the node has no column yet or its column is
                // one of the drop-down's values, so the SelectedValue assignment below always
                // targets a value the list holds.
                if ((node.NodeType == QueryTreeNode.QueryNodeType.Predicate) &&
                    (string.IsNullOrEmpty(node.InternalName) || (ddlQueryColumns.Items.FindByValue(node.InternalName) != null)))
                {
                    pnlEditPredicate.Visible = true;
                    cboxIsUserInput.Visible = IsUserInput;
                    // The node's own user-input flag is shown only when the page allows user
                    // input; otherwise the box is forced off.
                    if (IsUserInput)
                        cboxIsUserInput.Checked = node.IsUserInput;
                    else
                        cboxIsUserInput.Checked = false;

                    ddlQueryColumns.SelectedValue = node.InternalName;
                    ddlQueryComparer.SelectedValue = node.Comparer;
                    tboxColumnValue.Text = node.FieldValue;

                    // Runs after the node's values are loaded, so the enabled states reflect the
                    // loaded comparer and checkbox.
                    SetEditControls();
                }
                else if ((node.NodeType == QueryTreeNode.QueryNodeType.And) ||
                    (node.NodeType == QueryTreeNode.QueryNodeType.Or))
                {
                    pnlEditAndOr.Visible = true;
                    ddlQueryNestType.SelectedValue = node.NodeType.ToString();
                }
            }
        }

        /// <summary>
        /// Sets which value inputs are usable. A comparer containing "Null" (IsNull, IsNotNull)
        /// needs no value, so the text box, the dialog button and the user-input box are disabled
        /// and the box is unchecked. The Null check comes first, so that a box it unchecks is not
        /// seen as checked below. A checked user-input box also disables the value inputs, since
        /// the value is entered later.
        /// </summary>
        void SetEditControls()
        {
            try
            {
                if (_settingControls)
                    return;

                _settingControls = true;


                cboxIsUserInput.Enabled = IsUserInput;

                tboxColumnValue.Enabled = true;
                btnOpenEditDialog.Enabled = true;

                if (ddlQueryComparer.SelectedValue.Contains("Null"))
                {
                    tboxColumnValue.Enabled = false;
                    btnOpenEditDialog.Enabled = false;

                    cboxIsUserInput.Enabled = false;
                    cboxIsUserInput.Checked = false;
                }

                if (cboxIsUserInput.Checked)
                {
                    tboxColumnValue.Enabled = false;
                    btnOpenEditDialog.Enabled = false;
                }
            }
            finally
            {
                // Runs on every exit, the early return included, so the flag never stays set.
                _settingControls = false;
            }
        }

        /// <summary>
        /// Copies the predicate editor's values into the selected predicate node; other node types
        /// are left alone. The user-input flag is kept only when the page allows user input. The
        /// saved label shows only on this response, because OnLoad, which runs before click
        /// handlers, hides it on every request.
        /// </summary>
        protected void btnSaveQuery_Click(object sender, EventArgs e)
        {
            QueryTreeNode node = tvWhere.SelectedNode as QueryTreeNode;
            if ((node != null) && (node.NodeType == QueryTreeNode.QueryNodeType.Predicate))
            {
                node.Comparer = ddlQueryComparer.SelectedValue;
                node.InternalName = ddlQueryColumns.SelectedValue;
                node.IsUserInput = IsUserInput && cboxIsUserInput.Checked;
                node.FieldValue = tboxColumnValue.Text;

                lblQuerySaved.Visible = true;
            }
        }

        /// <summary>
        /// Moves the selected node one place earlier among its siblings. The root Where cannot
        /// move, and in that case the handler returns before the panel refresh. The node is
        /// selected again so the editor keeps showing it.
        /// </summary>
        protected void ibtnWhereMoveUp_Click(object sender, EventArgs e)
        {
            QueryTreeNode node = tvWhere.SelectedNode as QueryTreeNode;
            if (node != null)
            {
                if (node.NodeType == QueryTreeNode.QueryNodeType.Where)
                    return;

                TreeNode parent = node.Parent;

                int index = parent.ChildNodes.IndexOf(node);

                if (index > 0)
                {
                    parent.ChildNodes.Remove(node);
                    parent.ChildNodes.AddAt(index - 1, node);
                }
                node.Select();
            }

            tvWhere_SelectedNodeChanged(tvWhere, new EventArgs());
        }

        /// <summary>
        /// Mirror of the move-up handler; the last sibling stays in place, and the node is still
        /// selected again.
        /// </summary>
        protected void ibtnWhereMoveDown_Click(object sender, EventArgs e)
        {
            QueryTreeNode node = tvWhere.SelectedNode as QueryTreeNode;
            if (node != null)
            {
                if (node.NodeType == QueryTreeNode.QueryNodeType.Where)
                    return;

                TreeNode parent = node.Parent;

                int index = parent.ChildNodes.IndexOf(node);

                if (index < parent.ChildNodes.Count - 1)
                {
                    parent.ChildNodes.Remove(node);
                    parent.ChildNodes.AddAt(index + 1, node);
                }
                node.Select();
            }

            tvWhere_SelectedNodeChanged(tvWhere, new EventArgs());
        }

        /// <summary>
        /// Adds a new And nest under the selected nest, or under the parent of a selected
        /// predicate. Where may hold one child and And/Or may hold two. An And that already has two
        /// children is refused with an alert, and so is a Where with one. A new nest always starts
        /// as And; ddlQueryNestType switches it to Or.
        /// </summary>
        protected void ibtnWhereAddNest_Click(object sender, EventArgs e)
        {
            QueryTreeNode node = tvWhere.SelectedNode as QueryTreeNode;
            if (node != null)
            {
                QueryTreeNode newNest = new QueryTreeNode(QueryTreeNode.QueryNodeType.And);

                if (node.NodeType == QueryTreeNode.QueryNodeType.Predicate)
                {
                    node = (QueryTreeNode)node.Parent;
                }
                // The Where check comes first so it gives the Where-specific message; the count
                // check below then covers And/Or nests.
                if ((node.NodeType == QueryTreeNode.QueryNodeType.Where) && node.ChildNodes.Count > 0)
                {
                    RegisterErrorScript("The Where nest may not contain any more child items. Only one is permitted.");
                    return;
                }

                if (node.ChildNodes.Count > 1)
                {
                    RegisterErrorScript("The And/Or nest may not contain any more child items. Only two are permitted.");
                    return;
                }

                node.ChildNodes.Add(newNest);
                // Expanded and selected so the following refresh opens the nest-type editor on the
                // new node.
                newNest.Expand();
                newNest.Select();
            }

            tvWhere_SelectedNodeChanged(tvWhere, new EventArgs());
        }

        /// <summary>
        /// Adds a predicate to the selected nest at position 0, or, when a predicate is selected,
        /// just after it in its parent. For example, a predicate selected at index 0 of an And with
        /// one child gives nextIndex 1, so the new predicate lands second. The nest limits are the
        /// same as for adding a nest.
        /// </summary>
        protected void ibtnWhereAddPredicate_Click(object sender, EventArgs e)
        {
            QueryTreeNode node = tvWhere.SelectedNode as QueryTreeNode;
            if (node != null)
            {
                int nextIndex = 0;

                if (node.NodeType == QueryTreeNode.QueryNodeType.Predicate)
                {
                    nextIndex = node.Parent.ChildNodes.IndexOf(node) + 1;
                    node = (QueryTreeNode)node.Parent;
                }

                if ((node.NodeType == QueryTreeNode.QueryNodeType.Where) && node.ChildNodes.Count > 0)
                {
                    RegisterErrorScript("The Where nest may not contain any more child items. Only one is permitted.");
                    return;
                }

                if (node.ChildNodes.Count > 1)
                {
                    RegisterErrorScript("The And/Or nest may not contain any more child items. Only two are permitted.");
                    return;
                }

                // A new predicate carries the list and web IDs and starts with the Eq comparer, so
                // only a column is missing before it passes ValidateNest.
                QueryTreeNode newNest = new QueryTreeNode(QueryTreeNode.QueryNodeType.Predicate);
                newNest.ListId = _list.ID;
                newNest.WebId = _webId;
                newNest.Comparer = "Eq";

                node.ChildNodes.AddAt(nextIndex, newNest);

                newNest.Select();
            }

            tvWhere_SelectedNodeChanged(tvWhere, new EventArgs());
        }

        /// <summary>
        /// Removes the selected node together with its whole subtree; the root Where cannot be
        /// removed.
        /// </summary>
        protected void ibtnWhereRemove_Click(object sender, EventArgs e)
        {
            QueryTreeNode node = tvWhere.SelectedNode as QueryTreeNode;
            if (node != null)
            {
                if (node.NodeType == QueryTreeNode.QueryNodeType.Where)
                    return;

                node.Parent.ChildNodes.Remove(node);
            }

            tvWhere_SelectedNodeChanged(tvWhere, new EventArgs());
        }

        /// <summary>
        /// Applies the chosen nest type to a selected And/Or node; predicates and Where are not
        /// changed. Any value other than "And" gives Or.
        /// </summary>
        protected void ddlQueryNestType_SelectedIndexChanged(object sender, EventArgs e)
        {
            QueryTreeNode node = tvWhere.SelectedNode as QueryTreeNode;
            if (node != null)
            {
                if ((node.NodeType == QueryTreeNode.QueryNodeType.Or) || (node.NodeType == QueryTreeNode.QueryNodeType.And))
                {
                    if (ddlQueryNestType.SelectedValue.Equals("And"))
                        node.NodeType = QueryTreeNode.QueryNodeType.And;
                    else
                        node.NodeType = QueryTreeNode.QueryNodeType.Or;
                }
            }

            tvWhere_SelectedNodeChanged(tvWhere, new EventArgs());
        }

        /// <summary>
        /// Toggling user input changes which value inputs are usable, so the enabled states are
        /// recomputed.
        /// </summary>
        protected void cboxIsUserInput_CheckChanged(object sender, EventArgs e)
        {
            SetEditControls();
        }

        /// <summary>
        /// Switching to or from a Null comparer changes whether a value is needed.
        /// </summary>
        protected void ddlQueryComparer_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetEditControls();
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Clears the hidden fields during Init, which runs before posted data is loaded, so a
        /// postback still restores their posted values. On a first request they stay empty until
        /// ProcessQueryString fills them. The dialog title holds a {0} placeholder, which OnLoad
        /// fills with the list title.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            qbError.Value = string.Empty;
            qbQuery.Value = string.Empty;
            qbView.Value = string.Empty;

            queryBuilderIcon.ImageUrl = ResolveUrl(_csm.GetWebResourceUrl(_type, "BrineRia.SharePointExtensions.Pages.Images.QueryBuilder.png"));
            dialogDescription.Text = "Use this page to build CAML queries in an easy to use fashion.";
            dialogTitle.Text = "Query Builder - {0}";

            // These "true"/"false" values are what ibtnOrderByAdd_Click compares against.
            ddlOrderByDirection.Items.Add(new ListItem("Asc", "true"));
            ddlOrderByDirection.Items.Add(new ListItem("Desc", "false"));

            ibtnViewFieldsMoveLeft.ImageUrl = "~" + ResolveUrl(_csm.GetWebResourceUrl(_type, "BrineRia.SharePointExtensions.Pages.Images.ArrowLeft.png"));
            ibtnViewFieldsMoveRight.ImageUrl = "~" + ResolveUrl(_csm.GetWebResourceUrl(_type, "BrineRia.SharePointExtensions.Pages.Images.ArrowRight.png"));
            ibtnViewFieldsMoveUp.ImageUrl = ibtnOrderByMoveUp.ImageUrl = ibtnWhereMoveUp.ImageUrl = "~" + ResolveUrl(_csm.GetWebResourceUrl(_type, "BrineRia.SharePointExtensions.Pages.Images.ArrowUp.png"));
            ibtnViewFieldsMoveDown.ImageUrl = ibtnOrderByMoveDown.ImageUrl = ibtnWhereMoveDown.ImageUrl = "~" + ResolveUrl(_csm.GetWebResourceUrl(_type, "BrineRia.SharePointExtensions.Pages.Images.ArrowDown.png"));
            ibtnOrderByRemove.ImageUrl = ibtnWhereRemove.ImageUrl = "~" + ResolveUrl(_csm.GetWebResourceUrl(_type, "BrineRia.SharePointExtensions.Pages.Images.Remove.png"));
            ibtnOrderByAdd.ImageUrl = "~" + ResolveUrl(_csm.GetWebResourceUrl(_type, "BrineRia.SharePointExtensions.Pages.Images.Add.png"));
            ibtnWhereAddNest.ImageUrl = "~" + ResolveUrl(_csm.GetWebResourceUrl(_type, "BrineRia.SharePointExtensions.Pages.Images.NewBranch.png"));
            ibtnWhereAddPredicate.ImageUrl = "~" + ResolveUrl(_csm.GetWebResourceUrl(_type, "BrineRia.SharePointExtensions.Pages.Images.NewElement.png"));
        }

        protected override void OnLoad(EventArgs e)
        {
            // The OK handler is attached on every request, because event subscriptions are not
            // kept across postbacks.
            base.OnLoad(e);

            ((DialogMaster)Master).OkButton.Click += new EventHandler(OkButton_Click);

            // A postback checks the form digest before anything else and only then resolves the
            // list. A failed check or a missing list throws SPException and stops the request.
            if (IsPostBack)
            {
                if (!SPUtility.ValidateFormDigest())
                {
                    throw new SPException("Security Validation Failed");
                }

                _list = GetList(this.ListUrl);
                if (_list == null)
                {
                    throw new SPException("List not found.");
                }
            }
            else
            {
                // Must run before GetList and the Load methods, because they read ListUrl, qbQuery
                // and qbView, which it fills.
                ProcessQueryString();

                _list = GetList(this.ListUrl);
                if (_list == null)
                {
                    throw new SPException("List not found.");
                }

                dialogTitle.Text = string.Format(dialogTitle.Text, _list.Title);

                cboxIsUserInput.Visible = IsUserInput;

                // Each panel is filled only in its mode; on postbacks the controls rebuild
                // themselves from view state instead.
                if (this.IsView)
                {
                    pnlViewContainer.Visible = true;
                    LoadViewFields();
                }

                if (this.IsQuery)
                {
                    pnlQueryContainer.Visible = true;
                    LoadOrderByFields();
                    LoadWhereFields();
                    LoadQueryFields();
                }

                SPWeb parentWeb = _list.ParentWeb;
                // Every value placed inside the quoted JavaScript arguments goes through
                // JavaScriptStringEncode, so that quotes or backslashes in a URL or client ID
                // cannot end the string literal early.
                btnOpenEditDialog.Attributes["onclick"] = string.Format("OpenFieldValueDialog('{0}', '{1}', '{2}', '{3}');", HttpUtility.JavaScriptStringEncode(ddlQueryColumns.ClientID), HttpUtility.JavaScriptStringEncode(tboxColumnValue.ClientID), HttpUtility.JavaScriptStringEncode(parentWeb.ServerRelativeUrl), HttpUtility.JavaScriptStringEncode(this.ListUrl));
            }

            // Hidden on every request; btnSaveQuery_Click, which runs later in the lifecycle,
            // turns it back on for that one response.
            lblQuerySaved.Visible = false;

            // In view-only mode the two view list boxes are made taller.
            if (!this.IsQuery)
            {
                lboxPossibleViewFields.Height = Unit.Pixel(250);
                lboxViewFields.Height = Unit.Pixel(250);
            }
        }

        /// <summary>
        /// Fills the predicate column drop-down with every non-hidden field, valued by internal
        /// name; predicate nodes store this name, and tvWhere_SelectedNodeChanged matches against
        /// it.
        /// </summary>
        void LoadQueryFields()
        {
            ddlQueryColumns.Items.Clear();

            ListItem li;
            foreach (SPField field in _list.Fields)
            {
                if (field.Hidden == false)
                {
                    li = new ListItem();
                    li.Text = GetFieldDisplay(field);
                    li.Value = field.InternalName;

                    ddlQueryColumns.Items.Add(li);
                }
            }

            SortFields(ddlQueryColumns.Items);
        }

        /// <summary>
        /// Builds the label used in the column lists: the title, then the authoring info when
        /// present, then the type in brackets. A field titled "Due Date" with no authoring info and
        /// type "Date and Time" gives "Due Date [Date and Time]".
        /// </summary>
        string GetFieldDisplay(SPField spField)
        {
            string text = spField.Title;
            if (!string.IsNullOrEmpty(spField.AuthoringInfo))
                text = text + " " + spField.AuthoringInfo;
            text = text + " [" + spField.TypeDisplayName + "]";

            return text;
        }

        /// <summary>
        /// Always adds the root Where node first, so tvWhere.Nodes[0] exists for the rest of the
        /// page. The saved query may hold Where and OrderBy as siblings, so it is wrapped in a
        /// Query element to give it one root. With the resolver null, no external resources are
        /// fetched while parsing. Only Query/Where is read here.
        /// </summary>
        void LoadWhereFields()
        {
            tvWhere.Nodes.Add(new QueryTreeNode(QueryTreeNode.QueryNodeType.Where));

            if (!string.IsNullOrEmpty(qbQuery.Value))
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.XmlResolver = null;

                xdoc.LoadXml("<Query>" + qbQuery.Value + "</Query>");
                XmlElement elem = (XmlElement)xdoc.SelectSingleNode("Query/Where");
                if (elem != null)
                {
                    BuildWhereTreeview(elem.ChildNodes, tvWhere.Nodes[0]);
                }
            }
        }

        /// <summary>
        /// Walks the Where XML recursively, mirroring it into tree nodes. And and Or become nest
        /// nodes whose children are built by recursion. The comparison elements become predicate
        /// nodes, which the QueryTreeNode constructor builds from the element and the list and web
        /// IDs. Elements with any other name are skipped.
        /// </summary>
        void BuildWhereTreeview(XmlNodeList children, TreeNode treeNode)
        {
            foreach (XmlElement element in children)
            {
                switch (element.Name)
                {
                    case "And":
                        {
                            TreeNode andNode = new QueryTreeNode(QueryTreeNode.QueryNodeType.And);
                            treeNode.ChildNodes.Add(andNode);

                            BuildWhereTreeview(element.ChildNodes, andNode);
                        }
                        break;

                    case "Or":
                        {
                            TreeNode orNode = new QueryTreeNode(QueryTreeNode.QueryNodeType.Or);
                            treeNode.ChildNodes.Add(orNode);

                            BuildWhereTreeview(element.ChildNodes, orNode);
                        }
                        break;

                    case "BeginsWith":
                    case "Contains":
                    case "Eq":
                    case "Geq":
                    case "Gt":
                    case "Leq":
                    case "Lt":
                    case "Neq":
                    case "IsNotNull":
                    case "IsNull":
                        {
                            QueryTreeNode conditionNode = new QueryTreeNode(element, _list.ID, _webId);
                            treeNode.ChildNodes.Add(conditionNode);

                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Parses the saved OrderBy into two parallel lists, fields and direction, which stay
        /// aligned by index. A missing or unparsable Ascending attribute counts as ascending.
        /// bool.TryParse ignores case, so "FALSE" gives descending, while "0" fails to parse and
        /// becomes ascending. A FieldRef without a Name is skipped.
        /// </summary>
        void LoadOrderByFields()
        {
            List<bool> direction = new List<bool>();
            List<string> fields = new List<string>();

            if (!string.IsNullOrEmpty(qbQuery.Value))
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.XmlResolver = null;
                xdoc.LoadXml("<Query>" + qbQuery.Value + "</Query>");
                XmlElement orderbyElement = (XmlElement)xdoc.SelectSingleNode("Query/OrderBy");
                if (orderbyElement != null)
                {
                    foreach (XmlElement refelem in orderbyElement.ChildNodes)
                    {
                        string name = refelem.GetAttribute("Name");
                        if (!string.IsNullOrEmpty(name))
                        {
                            bool asc = true;
                            string ascAttr = refelem.GetAttribute("Ascending");
                            if (!string.IsNullOrEmpty(ascAttr))
                            {
                                if (bool.TryParse(ascAttr, out asc) == false)
                                    asc = true;
                            }

                            fields.Add(name);
                            direction.Add(asc);
                        }
                    }
                }
            }

            // Adds the sort fields in query order, without sorting, because their order is the
            // sort priority. Each item gets a direction suffix that SaveQuery reads back. The
            // empty catch skips any field that cannot be looked up.
            for (int ndx = 0; ndx < fields.Count; ndx++)
            {
                try
                {
                    SPField field = _list.Fields.GetFieldByInternalName(fields[ndx]);
                    if (field != null)
                    {
                        ListItem li = new ListItem();
                        li.Text = field.Title;
                        if (direction[ndx])
                        {
                            li.Text += " (ascending)";
                            li.Attributes["Ascending"] = "true";
                        }
                        else
                        {
                            li.Text += " (descending)";
                            li.Attributes["Ascending"] = "false";
                        }
                        li.Value = field.InternalName;
                        lboxOrderBy.Items.Add(li);
                    }
                }
                catch { }
            }

            // Offers only non-hidden columns that are not already sorted on, then sorts the
            // drop-down.
            for (int ndx = 0; ndx < _list.Fields.Count; ndx++)
            {
                SPField field = _list.Fields[ndx];
                if (field.Hidden == false)
                {
                    ListItem li = new ListItem();
                    li.Value = field.InternalName;
                    li.Text = GetFieldDisplay(field);
                    if (!fields.Contains(li.Value))
                        ddlOrderByColumns.Items.Add(li);
                }
            }

            SortFields(ddlOrderByColumns.Items);
        }

        /// <summary>
        /// Splits the list's fields into chosen view fields, taken from qbView in saved order, and
        /// available ones. A chosen field may be hidden and is then tagged "[Hidden]", but only
        /// non-hidden fields are offered as available. The saved FieldRefs are wrapped in a
        /// ViewFields element to give the fragment one root.
        /// </summary>
        void LoadViewFields()
        {
            lboxPossibleViewFields.Items.Clear();
            lboxViewFields.Items.Clear();

            List<string> fields = new List<string>();

            if (!string.IsNullOrEmpty(qbView.Value))
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.XmlResolver = null;
                xdoc.LoadXml("<ViewFields>" + qbView.Value + "</ViewFields>");

                foreach (XmlElement refelem in xdoc.DocumentElement.ChildNodes)
                {
                    fields.Add(refelem.GetAttribute("Name"));
                }
            }

            // Keeps saved order; a name that cannot be found or looked up is skipped by the empty
            // catch.
            for (int ndx = 0; ndx < fields.Count; ndx++)
            {
                try
                {
                    SPField field = _list.Fields.GetFieldByInternalName(fields[ndx]);
                    if (field != null)
                    {
                        ListItem li = new ListItem();
                        li.Text = GetFieldDisplay(field);
                        if (field.Hidden)
                        {
                            li.Text += " [Hidden]";
                        }
                        li.Value = field.InternalName;
                        lboxViewFields.Items.Add(li);
                    }
                }
                catch { }
            }

            // Excludes fields already chosen, so a field never appears in both lists.
            for (int ndx = 0; ndx < _list.Fields.Count; ndx++)
            {
                SPField field = _list.Fields[ndx];
                if (field.Hidden == false)
                {
                    ListItem li = new ListItem();
                    li.Value = field.InternalName;
                    li.Text = GetFieldDisplay(field);
                    if (!fields.Contains(li.Value))
                        lboxPossibleViewFields.Items.Add(li);
                }
            }

            SortFields(lboxPossibleViewFields.Items);
        }

        /// <summary>
        /// ListItemCollection cannot sort itself, so the items are copied into a List, sorted with
        /// SortListItem, and written back after clearing.
        /// </summary>
        void SortFields(ListItemCollection items)
        {
            List<ListItem> sortTarget = new List<ListItem>();

            foreach (ListItem item in items)
                sortTarget.Add(item);

            sortTarget.Sort(SortListItem);

            items.Clear();

            items.AddRange(sortTarget.ToArray());
        }

        /// <summary>
        /// Orders items tagged "[Hidden]" after untagged ones, and otherwise compares the display
        /// text with string.Compare. So "Title [Text]" sorts before any item whose text contains
        /// "[Hidden]", whatever their letters.
        /// </summary>
        int SortListItem(ListItem li1, ListItem li2)
        {
            bool li1Hidden = li1.Text.Contains("[Hidden]");
            bool li2Hidden = li2.Text.Contains("[Hidden]");

            if (li1Hidden == li2Hidden)
                return string.Compare(li1.Text, li2.Text);
            else if (li1Hidden)
                return 1;
            else
                return -1;
        }

        /// <summary>
        /// Reads the dialog's inputs from the query string. "list" is required and its absence
        /// throws SPException. Query and view default to empty strings, and the three flags default
        /// to "false". Values are trimmed before parsing, so " true " parses as true, while
        /// anything bool.TryParse rejects, such as "yes" or "1", counts as false. The results go
        /// into view state and hidden fields for OnLoad and later postbacks.
        /// </summary>
        void ProcessQueryString()
        {
            string list = string.Empty;
            string query = string.Empty;
            string view = string.Empty;
            string isquery = string.Empty;
            string isview = string.Empty;
            string userInput = string.Empty;

            if (string.IsNullOrEmpty(list = Request.QueryString["list"]))
            {
                throw new SPException("List not found.");
            }

            if (string.IsNullOrEmpty(query = Request.QueryString["query"]))
            {
                query = string.Empty;
            }
            query = query.Trim();

            if (string.IsNullOrEmpty(view = Request.QueryString["view"]))
            {
                view = string.Empty;
            }
            view = view.Trim();

            if (string.IsNullOrEmpty(userInput = Request.QueryString["userinput"]))
            {
                userInput = "false";
            }
            userInput = userInput.Trim();

            if (string.IsNullOrEmpty(isview = Request.QueryString["isview"]))
            {
                isview = "false";
            }
            isview = isview.Trim();

            if (string.IsNullOrEmpty(isquery = Request.QueryString["isquery"]))
            {
                isquery = "false";
            }
            isquery = isquery.Trim();

            bool uiBool = false;
            if (bool.TryParse(userInput, out uiBool) == false)
                uiBool = false;

            bool viewBool = false;
            if (bool.TryParse(isview, out viewBool) == false)
                viewBool = false;

            bool queryBool = false;
            if (bool.TryParse(isquery, out queryBool) == false)
                queryBool = false;

            this.IsUserInput = uiBool;
            this.ListUrl = list;
            qbView.Value = view;
            qbQuery.Value = query;
            this.IsQuery = queryBool;
            this.IsView = viewBool;
        }

        /// <summary>
        /// Resolves the list from the SharePoint context of the current HTTP request. OnLoad turns
        /// a null result into a "List not found." SPException.
        /// </summary>
        private SPList GetList(string listUrl)
        {
            SPList list = SPContext.GetContext(this.Context).List;

            return list;
        }

        /// <summary>
        /// In query mode an invalid tree stops here, and the validator has already registered an
        /// error alert. Otherwise both the query and the view are serialized into the hidden
        /// fields, whatever the mode. The startup script then calls HandleOkClicked in the browser
        /// once the response loads.
        /// </summary>
        void OkButton_Click(object sender, EventArgs e)
        {
            if (this.IsQuery)
            {
                if (!ValidateQuery())
                    return;
            }

            SaveQuery();

            SaveView();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<script type=\"text/javascript\" Language=\"javascript\">");
            sb.AppendLine("HandleOkClicked();");
            sb.AppendLine("</script>");

            _csm.RegisterStartupScript(_type, "QueryBuildSetOk", sb.ToString());
        }

        /// <summary>
        /// Checks the tree's top-level shape: the root Where may have no child or exactly one. More
        /// than one selects the Where and refreshes the panels so the user sees where the error is.
        /// A single child is then checked recursively. An empty Where passes.
        /// </summary>
        bool ValidateQuery()
        {
            if (tvWhere.Nodes.Count < 1)
            {
                RegisterErrorScript("Invalid query. Where node is missing.");
                return false;
            }

            QueryTreeNode whereNode = (QueryTreeNode)tvWhere.Nodes[0];
            if (whereNode.ChildNodes.Count > 1)
            {
                whereNode.Select();
                RegisterErrorScript("Invalid query. The Where may only contain one And/Or or one condition.");

                tvWhere_SelectedNodeChanged(tvWhere, new EventArgs());

                return false;
            }

            string message;
            if ((whereNode.ChildNodes.Count == 1) && !ValidateNest((QueryTreeNode)whereNode.ChildNodes[0], out message))
            {
                // ValidateNest has already selected the offending node, so this refresh opens its
                // editor.
                tvWhere_SelectedNodeChanged(tvWhere, new EventArgs());

                RegisterErrorScript(message);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Depth-first check that stops at the first failure and returns its message through
        /// failMessage. Every And/Or must have exactly two children: an And holding one predicate
        /// fails and is selected. A predicate needs both a comparer and a column, checked in that
        /// order. Nodes of any other type pass.
        /// </summary>
        bool ValidateNest(QueryTreeNode node, out string failMessage)
        {
            failMessage = null;
            if ((node.NodeType == QueryTreeNode.QueryNodeType.And) || (node.NodeType == QueryTreeNode.QueryNodeType.Or))
            {
                if (node.ChildNodes.Count != 2)
                {
                    node.Select();
                    failMessage = "Invalid query. Every And/Or nest must contain two child elements.";
                    return false;
                }

                foreach (QueryTreeNode childNode in node.ChildNodes)
                {
                    // failMessage is passed straight through, so the innermost failure's message
                    // reaches the caller.
                    if (!ValidateNest(childNode, out failMessage))
                        return false;
                }
            }
            else if (node.NodeType == QueryTreeNode.QueryNodeType.Predicate)
            {
                if (string.IsNullOrEmpty(node.Comparer))
                {
                    node.Select();
                    failMessage = "Invalid query. A condition is missing its comparer value. Please select a comparer and click save.";
                    return false;
                }
                else if (string.IsNullOrEmpty(node.InternalName))
                {
                    node.Select();
                    failMessage = "Invalid query. A condition is missing its column value. Please select a field and click save.";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Registers a startup script that shows the message in a browser alert, with single quotes
        /// escaped for the quoted JavaScript string. The key is fixed, and RegisterStartupScript
        /// ignores a second registration with the same type and key, so only the first message
        /// registered in a response is shown.
        /// </summary>
        void RegisterErrorScript(string message)
        {
            string csName = "QueryBuilder_ErrorScript";

            StringBuilder csScript = new StringBuilder();
            csScript.Append("\r\n");
            csScript.Append("<script type=\"text/javascript\" language=\"javascript\" >");
            csScript.Append("\r\n");
            csScript.Append("var strQBErrorMessage = '");
            csScript.Append(message.Replace("'", "\\'"));
            csScript.Append("';");
            csScript.Append("\r\n");
            csScript.Append("\r\n");
            csScript.Append("DisplayQBErrorMessage(strQBErrorMessage);");
            csScript.Append("\r\n");
            csScript.Append("\r\n");
            csScript.Append("function DisplayQBErrorMessage(message)");
            csScript.Append("\r\n");
            csScript.Append("{");
            csScript.Append("\r\n");
            csScript.Append("    alert(message);");
            csScript.Append("\r\n");
            csScript.Append("}");
            csScript.Append("\r\n");
            csScript.Append("</script>");

            _csm.RegisterStartupScript(_type, csName, csScript.ToString());
        }

        /// <summary>
        /// Serializes the tree and the sort list into qbQuery without a Query wrapper, which
        /// LoadWhereFields adds back on reload. The root Where writes itself through WriteXml, and
        /// an OrderBy follows only when sort fields exist. An empty tree clears the query and skips
        /// OrderBy.
        /// </summary>
        void SaveQuery()
        {
            StringBuilder xml = new StringBuilder();
            if (tvWhere.Nodes.Count < 1)
            {
                qbQuery.Value = string.Empty;
                return;
            }

            QueryTreeNode whereNode = (QueryTreeNode)tvWhere.Nodes[0];

            whereNode.WriteXml(xml);

            if (lboxOrderBy != null && lboxOrderBy.Items.Count > 0)
            {
                xml.AppendLine("<OrderBy>");
                foreach (ListItem li in lboxOrderBy.Items)
                {
                    // The direction comes from the text suffix set when the item was added or
                    // loaded: "Modified (descending)" writes Ascending='False'. bool.ToString
                    // gives "True"/"False", which bool.TryParse in LoadOrderByFields reads back.
                    bool ascending = li.Text.EndsWith(" (ascending)");
                    xml.AppendLine(String.Format("<FieldRef Name='{0}' Ascending='{1}' />", li.Value, ascending.ToString()));
                }
                xml.AppendLine("</OrderBy>");
            }

            qbQuery.Value = xml.ToString();
        }

        /// <summary>
        /// Writes one FieldRef per chosen view field in list order. An empty list gives an empty
        /// string, which LoadViewFields treats as no saved view.
        /// </summary>
        void SaveView()
        {
            StringBuilder xml = new StringBuilder();

            if (lboxViewFields != null)
            {
                foreach (ListItem li in lboxViewFields.Items)
                {
                    xml.AppendLine(String.Format("<FieldRef Name='{0}' />", li.Value));
                }
            }
            qbView.Value = xml.ToString();
        }

        #endregion
    }
}
