/*
 * Returns the title of the context's current web as it stands; the incoming old value plays no
 * part.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Values
{
    [SetupValue("WebTitle")]
    public sealed class WebTitleValue : BaseValue
    {
        public WebTitleValue()
            : base("WebTitle")
        {
        }

        protected override object GetValue(SetupContext context, object oldValue)
        {
            return context.Web.Title;
        }
    }
}
