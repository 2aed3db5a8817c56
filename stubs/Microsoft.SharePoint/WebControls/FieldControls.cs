// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// A control bound to a field of the context's list: it knows its field, mode and contexts.
    /// </summary>
    public partial class FieldMetadata : SPControl
    {
        private SPField m_fld;
        private string m_fieldName;
        private SPControlMode m_controlMode = SPControlMode.Display;
        private SPContext m_renderContext;
        private SPContext m_itemContext;

        public string FieldName
        {
            get { return m_fieldName; }
            set { m_fieldName = value; }
        }

        public virtual SPControlMode ControlMode
        {
            get { return m_controlMode; }
            set { m_controlMode = value; }
        }

        public SPContext RenderContext
        {
            get { return m_renderContext; }
            set { m_renderContext = value; }
        }

        public SPContext ItemContext
        {
            get { return m_itemContext; }
            set { m_itemContext = value; }
        }

        /// <summary>
        /// The field the control edits (set by the field that made the control).
        /// </summary>
        public SPField Field
        {
            get { return m_fld; }
        }

        internal void BindField(SPField field)
        {
            m_fld = field;
            m_fieldName = field.InternalName;
        }
    }

    /// <summary>
    /// A control that shows or edits the value of a field: a text box in New/Edit mode, the text in Display mode.
    /// </summary>
    public partial class BaseFieldControl : FieldMetadata, IValidator
    {
        private readonly TextBox m_textBox = new TextBox();
        private object m_value;
        private bool m_isValid = true;
        private string m_errorMessage;

        public virtual object Value
        {
            get
            {
                if (ControlMode != SPControlMode.Display && m_textBox.Page != null)
                {
                    return m_textBox.Text;
                }
                return m_value;
            }
            set
            {
                m_value = value;
                m_textBox.Text = value == null ? "" : Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture);
            }
        }

        public bool IsValid
        {
            get { return m_isValid; }
            set { m_isValid = value; }
        }

        public string ErrorMessage
        {
            get { return m_errorMessage; }
            set { m_errorMessage = value; }
        }

        /// <summary>
        /// A required field must have a value.
        /// </summary>
        public virtual void Validate()
        {
            object value = Value;
            bool empty = value == null || (value is string && ((string)value).Trim().Length == 0);
            m_isValid = !(Field != null && Field.Required && empty);
            m_errorMessage = m_isValid ? null : "You can't leave this blank.";
        }

        protected override void CreateChildControls()
        {
            m_textBox.ID = "TextField";
            Controls.Add(m_textBox);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (ControlMode == SPControlMode.Display)
            {
                writer.WriteEncodedText(m_value == null ? "" : m_value.ToString());
                return;
            }
            EnsureChildControls();
            m_textBox.RenderControl(writer);
            if (!m_isValid && m_errorMessage != null)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formvalidation");
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.WriteEncodedText(m_errorMessage);
                writer.RenderEndTag();
            }
        }
    }

    /// <summary>
    /// The field control of text fields.
    /// </summary>
    public partial class TextField : BaseFieldControl
    {
    }

    /// <summary>
    /// Picks people: the accounts are kept as a comma-separated text, edited in a text box.
    /// </summary>
    public partial class PeopleEditor : TextBox
    {
        public string CommaSeparatedAccounts
        {
            get { return Text; }
            set { Text = value; }
        }
    }

    /// <summary>
    /// Picks a date: kept as text, edited in a text box.
    /// </summary>
    public partial class SPDatePickerControl : TextBox
    {
        public string SelectedDate
        {
            get { return Text; }
            set { Text = value; }
        }
    }

    /// <summary>
    /// The database part of an administration form: the connection string, edited in a text box.
    /// </summary>
    public partial class ContentDatabaseSection : TextBox
    {
        public string ConnectionString
        {
            get { return Text; }
            set { Text = value; }
        }
    }
}
