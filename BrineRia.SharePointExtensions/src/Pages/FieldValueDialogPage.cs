using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace BrineRia.SharePointExtensions.Pages
{
    /// <summary>
    /// Page with content of the overlay dialog to be used when editing a value.
    /// A callback function "HandleOkClicked" must be available on the client
    /// to receive the edited value.
    /// </summary>
    public class FieldValueDialogPage : Page
    {
        #region Private data

        /// <summary>
        /// ClientScriptManager for the current page
        /// </summary>
        private ClientScriptManager _csm;
        /// <summary>
        /// <see cref="Type" /> of this class
        /// </summary>
        private Type _type;
        /// <summary>
        /// The <see cref="SPList" /> that contains the fields
        /// </summary>
        private SPList _list;
        /// <summary>
        /// The <see cref="SPField" /> that is being edited
        /// </summary>
        private SPField _spField;
        /// <summary>
        /// The control that knows how to render an actual edit control
        /// </summary>
        private SPFieldRenderer _control;

        #endregion

        #region Controls
        protected Literal dialogTitle;
        protected ScriptLink ScriptLink1;
        protected ScriptLink ScriptLink2;
        protected FormDigest FormDigest1;
        protected Image queryBuilderIcon;
        protected Literal dialogDescription;
        protected Label lblColumnName;
        protected Label lblColumnType;
        protected Panel pnlEditContainer;
        #endregion

        #region Public properties
        /// <summary>
        /// The List Url of the current list
        /// This is the <see cref="SPList" /> url
        /// </summary>
        public string ListUrl
        {
            get
            {
                if (ViewState["ListUrl"] != null)
                    return (string)ViewState["ListUrl"];

                return string.Empty;
            }
            set
            {
                ViewState["ListUrl"] = value;
            }
        }

        /// <summary>
        /// The field that will be editted
        /// This is the internal name of the field
        /// </summary>
        public string EditField
        {
            get
            {
                if (ViewState["EditField"] != null)
                    return (string)ViewState["EditField"];

                return string.Empty;
            }
            set
            {
                ViewState["EditField"] = value;
            }
        }

        /// <summary>
        /// Gets or sets the initial value of the field being edited.
        /// </summary>
        public string InitialValue
        {
            get
            {
                if (ViewState["InitialValue"] != null)
                    return (string)ViewState["InitialValue"];

                return string.Empty;
            }
            set
            {
                ViewState["InitialValue"] = value;
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Default constructor that initializes the <see cref="ClientScriptManager" /> and the
        /// instance's <see cref="Type" />
        /// </summary>
        public FieldValueDialogPage()
        {
            _csm = ClientScript;
            // Used as the type key for the web resource and the startup script.
            _type = typeof(FieldValueDialogPage);
        }
        #endregion

        #region Overriden methods
        /// <summary>
		/// Raises the <see cref="Control.Init" /> event.<see cref="Control.Init" />
		/// event comes before <see cref="Control.Load" /> event and after controls 
		/// are created so it is a good place for initialization tasks
        /// </summary>
        /// <param name="e">an <see cref="EventArgs" /> object that contains the event data</param>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            //Inits the variables that will be populated when the content of the dialog is rendered, but static information.
            queryBuilderIcon.ImageUrl = this.ResolveUrl(
                _csm.GetWebResourceUrl(_type, "BrineRia.SharePointExtensions.Pages.Images.edit32.png"));
            dialogDescription.Text = "Use this page to edit a value for a List Field.";
            // Left as a format template; OnLoad fills {0} with the field title once the field is
            // known.
            dialogTitle.Text = "Field Editor - {0}";
        }

        /// <summary>
		/// Raises the <see cref="Control.Load" /> event.
		/// The edit control is added to the controls collection in this event.
        /// </summary>
        /// <param name="e">an <see cref="EventArgs" /> object that contains the event data</param>
        protected override void OnLoad(EventArgs e)
        {
            // The OK handler is attached on every request. Postback events are raised after Load
            // and the wiring isn't kept between requests, so it must be in place by now.
            base.OnLoad(e);

            //Hooks an event handler to the OK Button click event
            ((DialogMaster)Master).OkButton.Click += OkButton_Click;

            //On a postback the properties ListUrl, EditField were saved in the ViewState and will be loaded here.
            if (IsPostBack)
            {
                // Postbacks must carry a valid form digest. The list URL and field name then come
                // from view state instead of the query string.
                if (!SPUtility.ValidateFormDigest())
                    throw new SPException("Security Validation Failed");
                _list = GetList(ListUrl);
                if (_list == null)
                    throw new SPException("List not found.");
            }
            else//Will process the information in the query string
            {
                // ProcessQueryString throws when the "list" parameter is missing, so the list
                // check below only covers a context without a list.
                ProcessQueryString();
                _list = GetList(ListUrl);
                if (_list == null)
                    throw new SPException("List not found.");
            }

            // OkButton_Click depends on _control, so a field that can't be found stops the page
            // here with an exception.
            _spField = _list.Fields.GetFieldByInternalName(EditField);
            if (_spField != null)
            {
                //Update the labels with information about the field to be edited
                lblColumnName.Text = _spField.Title;
                lblColumnType.Text = _spField.TypeDisplayName;
                dialogTitle.Text = string.Format(dialogTitle.Text, _spField.Title);

                // The renderer is rebuilt and re-added on every request, postbacks included, so
                // the user's posted value reaches it before OkButton_Click reads it.
                _control = new SPFieldRenderer();
                _control.Field = _spField;
                _control.List = _list;

                //Should set the initial value only in the first time the page is rendered.
                if (!this.Page.IsPostBack)
                    _control.Value = InitialValue;

                //Will dinamicaly add a control to the collection of controls in the page
                //This is responsible for rendering an edit control according to the type 
                //of the field.
                pnlEditContainer.Controls.Add(_control);
            }
            else
                throw new Exception(String.Format("Field {0} could not be found.", EditField));
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Process the query string obtaining the needed arguments to render the current
        /// page. This method should be invoked only in the first time the page is being rendered,
        /// not in the postbacks.
        /// </summary>
        private void ProcessQueryString()
        {
            // The "list" parameter is required; "field" and "value" fall back to empty strings. An
            // empty field name makes OnLoad fail when it looks up the field.
            string lo_listUrl = string.Empty;
            string lo_editField = string.Empty;
            string lo_initialValue = string.Empty;

            if (String.IsNullOrEmpty(lo_listUrl = Request.QueryString["list"]))
                throw new SPException("List not found.");
            if (String.IsNullOrEmpty(lo_editField = Request.QueryString["field"]))
                lo_editField = string.Empty;
            if (String.IsNullOrEmpty(lo_initialValue = Request.QueryString["value"]))
                lo_initialValue = string.Empty;

            // Stored in view state so postbacks, which skip this method, still see the same
            // values.
            InitialValue = lo_initialValue;
            ListUrl = lo_listUrl;
            EditField = lo_editField;
        }

        private SPList GetList(string listUrl)
        {
            return SPContext.GetContext(this.Context).List;
        }

        #endregion

        #region Event handlers
        /// <summary>
        /// Event handler that will be invoked when the OK button is clicked in the dialog.
        /// It uses the <see cref="SPFieldRenderer" /> responsible for rendering a
        /// control to edit the value of a field to get the new value typed by the user. It also triggers
        /// the execution of a callback function "HandleOkClicked" to handle the new value and hide the
        /// dialog.
        /// </summary>
        /// <param name="sender">The object for which the click event occurred.</param>
        /// <param name="e">An <see cref="EventArgs" /> object that contains the event data.</param>
        private void OkButton_Click(object sender, EventArgs e)
        {
            // When validation fails no script is registered, so HandleOkClicked is not called.
            _control.Validate();

            if (!_control.IsValid)
                return;

            string returnVal = _control.Value;

            // JavaScriptStringEncode escapes quotes and backslashes, so the value can't end the
            // single-quoted literal passed to HandleOkClicked. A null or empty value becomes ''.
            if (!string.IsNullOrEmpty(returnVal))
                returnVal = HttpUtility.JavaScriptStringEncode(returnVal);
            else
                returnVal = string.Empty;

            //Prepare the script that will be sent back to the client to handle
            //indicate that the field was edited.
            StringBuilder script = new StringBuilder();
            script.AppendLine("<script type=\"text/javascript\" Language=\"javascript\">");
            script.AppendLine(string.Format("HandleOkClicked('{0}');", returnVal));
            script.AppendLine("</script>");

            // With a fixed key, only one such script is emitted per request.
            _csm.RegisterStartupScript(_type, "FieldEditSetOk", script.ToString());
        }
        #endregion
    }
}
