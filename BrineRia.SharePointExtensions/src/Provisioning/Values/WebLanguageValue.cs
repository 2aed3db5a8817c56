/*
 * Returns the context web's language as SPWeb.Language gives it, a numeric locale identifier such
 * as 1033; the old value is ignored.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Values
{
    [SetupValue("WebLanguage")]
    public sealed class WebLanguageValue : BaseValue
    {
        public WebLanguageValue()
            : base("WebLanguage")
        {
        }

        protected override object GetValue(SetupContext context, object oldValue)
        {
            return context.Web.Language;
        }
    }
}
