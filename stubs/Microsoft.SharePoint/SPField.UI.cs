// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The form control of a field (area UI).
    /// </summary>
    public partial class SPField
    {
        /// <summary>
        /// A new control that edits this field (a plain text field control for every field type).
        /// </summary>
        public virtual BaseFieldControl FieldRenderingControl
        {
            get
            {
                TextField control = new TextField();
                control.BindField(this);
                return control;
            }
        }
    }
}
