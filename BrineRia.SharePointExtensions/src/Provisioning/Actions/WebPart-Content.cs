/*
 * Sets the text content of a Content Editor web part. The base class rejects other web part types
 * and compares the new text with the current content. It saves through the web part manager only
 * when the text differs and whatif is false. The concrete action supplies the new text from its
 * Value property.
 */
using System;
using System.Xml;
using System.Data;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class BaseWebPartContentSetupAction : BaseWebPartSetupAction
    {
        protected BaseWebPartContentSetupAction(string name)
            : base(name)
        { }

        /// <summary>
        /// Returning null means no content is defined, and the web part is left unchanged.
        /// </summary>
        protected abstract string GetNewContent(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart webpart);

        protected override bool ExecuteForWebPart(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart webpart, bool whatif, out string message)
        {
            if (!WebPartUtility.IsContentEditorWebpart(webpart))
            {
                message = "Not a Content Editor webpart";
                return false;
            }

            string newContent = GetNewContent(ctx, wpm, webpart);
            if (newContent == null)
            {
                message = "No new content defined";
                return false;
            }

            ctx.Log.Info(String.Format("Updating webpart {0} [{1}]", webpart.Title, webpart.ID));

            string currentContent = WebPartUtility.GetContentEditorContent(webpart);
            if (currentContent == newContent)
            {
                message = "No change";
                return false;
            }

            // The text becomes the InnerText of a new Content element, so it is stored as that
            // element's text rather than parsed into child XML nodes.
            XmlDocument doc = new XmlDocument();
            XmlElement contentElement = doc.CreateElement("Content");
            contentElement.InnerText = newContent;

            ((ContentEditorWebPart)webpart).Content = contentElement;

            // In whatif mode the content is still set on the in-memory web part but not saved. The
            // method still returns true to report the change.
            if (!whatif)
            {
                wpm.SaveChanges(webpart);
            }

            message = null;

            return true;
        }
    }

    [System.ComponentModel.DefaultProperty("Value")]
    [SetupAction("WebPart-Content")]
    public sealed class WebPartContentSetupAction : BaseWebPartContentSetupAction
    {
        public WebPartContentSetupAction() : base("WebPart-Content") { }

        SetupProperty value;

        [System.ComponentModel.Browsable(true)]
        public SetupProperty Value
        {
            get { return value; }
            set { this.value = value; }
        }

        /// <summary>
        /// The action applies only when a Value is configured.
        /// </summary>
        protected override bool IsRequired(SetupContext ctx)
        {
            return (Value != null);
        }

        protected override string GetNewContent(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart webpart)
        {
            // The current content is passed to SetupProperty.GetValue together with Value and the
            // context.
            string content = WebPartUtility.GetContentEditorContent(webpart);

            return SetupProperty.GetValue<string>(Value, ctx, content);
        }


    }

}
