// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// A button of a toolbar: renders a link that posts back (or goes to NavigateUrl) and raises Click.
    /// </summary>
    public partial class ToolBarButton : Control, IPostBackEventHandler
    {
        private string m_text;
        private string m_navigateUrl;
        private string m_imageUrl;

        public event EventHandler Click;

        public string Text
        {
            get { return m_text; }
            set { m_text = value; }
        }

        public string NavigateUrl
        {
            get { return m_navigateUrl; }
            set { m_navigateUrl = value; }
        }

        public string ImageUrl
        {
            get { return m_imageUrl; }
            set { m_imageUrl = value; }
        }

        /// <summary>
        /// This stub writes only a link with the encoded text and leaves ImageUrl out, whereas
        /// SharePoint's toolbar button also shows its image.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            if (!string.IsNullOrEmpty(m_navigateUrl))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Href, ResolveUrl(m_navigateUrl));
            }
            else
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:" + Page.ClientScript.GetPostBackEventReference(this, ""));
            }
            writer.RenderBeginTag(HtmlTextWriterTag.A);
            writer.WriteEncodedText(m_text ?? "");
            writer.RenderEndTag();
        }

        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            if (Click != null)
            {
                Click(this, EventArgs.Empty);
            }
        }
    }
}
