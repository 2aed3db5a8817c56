/*
 * Evaluates Id through the setup context to a string. It returns whatever
 * WebPartUtility.RenderWebPartForWikiPage makes of that string.
 */
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Values
{
    [SetupValue("WebPartFragment")]
    [DefaultProperty("Id")]
    public sealed class WebpartContentFragmentValue : BaseValue
    {
        private SetupProperty id;

        public WebpartContentFragmentValue()
            : base("WebPartFragment")
        {
        }

        [Browsable(true)]
        public SetupProperty Id
        {
            get { return id; }
            set { id = value; }
        }

        protected override object GetValue(SetupContext context, object oldValue)
        {
            string xml = context.Eval(this.Id);
            // A null or empty result from Id gives null without calling the renderer.
            if (string.IsNullOrEmpty(xml))
                return null;
            return WebPartUtility.RenderWebPartForWikiPage(xml);
        }
    }
}
