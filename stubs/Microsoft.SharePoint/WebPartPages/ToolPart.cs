// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>
    /// A part of the tool pane that edits the selected web part; it renders through RenderToolPart.
    /// </summary>
    public abstract partial class ToolPart : Panel
    {
        private string m_title;

        public string Title
        {
            get { return m_title; }
            set { m_title = value; }
        }

        /// <summary>
        /// The tool pane that holds this tool part (the nearest ToolPane above it), or null.
        /// </summary>
        public ToolPane ParentToolPane
        {
            get
            {
                Control control = Parent;
                while (control != null && !(control is ToolPane))
                {
                    control = control.Parent;
                }
                return (ToolPane)control;
            }
        }

        /// <summary>
        /// Writes the settings into the selected web part.
        /// </summary>
        public virtual void ApplyChanges()
        {
        }

        /// <summary>
        /// Reads the settings from the selected web part.
        /// </summary>
        public virtual void SyncChanges()
        {
        }

        public virtual void CancelChanges()
        {
        }

        protected override void Render(HtmlTextWriter writer)
        {
            RenderToolPart(writer);
        }

        protected virtual void RenderToolPart(HtmlTextWriter output)
        {
            RenderChildren(output);
        }
    }

    /// <summary>
    /// The pane that holds the tool parts of the web part being edited.
    /// </summary>
    public partial class ToolPane : Control
    {
        private WebPart m_selectedWebPart;

        public WebPart SelectedWebPart
        {
            get { return m_selectedWebPart; }
            set { m_selectedWebPart = value; }
        }
    }
}
