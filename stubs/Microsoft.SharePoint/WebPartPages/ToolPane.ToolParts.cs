// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebPartPages
{
    public abstract partial class WebPart
    {
        /// <summary>
        /// The tool parts that edit this web part in the tool pane. SharePoint adds its own property tool parts;
        /// the stand-in has none of them.
        /// </summary>
        public virtual ToolPart[] GetToolParts()
        {
            return new ToolPart[0];
        }

        /// <summary>
        /// Mono's System.Web leaves WebPart.Direction unimplemented, and a web part's begin tag reads it.
        /// </summary>
        public override ContentDirection Direction
        {
            get { return ContentDirection.NotSet; }
            set { }
        }
    }

    public abstract partial class ToolPart
    {
        /// <summary>
        /// The tool part's controls are there when the pane loads, so that they take the posted values.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            EnsureChildControls();
            base.OnLoad(e);
        }
    }

    /// <summary>
    /// The tool pane shows the tool parts of the selected web part under their titles, and its OK button applies them.
    /// </summary>
    public partial class ToolPane
    {
        private bool m_toolPartsAdded;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (m_selectedWebPart == null || m_toolPartsAdded)
            {
                return;
            }
            m_toolPartsAdded = true;
            foreach (ToolPart toolPart in m_selectedWebPart.GetToolParts())
            {
                Controls.Add(toolPart);
            }
            Button ok = new Button();
            ok.ID = "OK";
            ok.Text = "OK";
            ok.Click += delegate
            {
                foreach (Control control in Controls)
                {
                    if (control is ToolPart)
                    {
                        ((ToolPart)control).ApplyChanges();
                    }
                }
            };
            Controls.Add(ok);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            foreach (Control control in Controls)
            {
                if (control is ToolPart)
                {
                    writer.RenderBeginTag(HtmlTextWriterTag.H3);
                    writer.WriteEncodedText(((ToolPart)control).Title ?? "");
                    writer.RenderEndTag();
                }
                control.RenderControl(writer);
            }
        }
    }
}
