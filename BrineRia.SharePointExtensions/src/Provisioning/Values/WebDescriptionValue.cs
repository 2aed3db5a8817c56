/*
 * Returns the description text of the context's current web as it stands; the incoming old value
 * plays no part.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Values
{
    [SetupValue("WebDescription")]
    public sealed class WebDescriptionValue : BaseValue
    {
        public WebDescriptionValue()
            : base("WebDescription")
        {
        }

        protected override object GetValue(SetupContext context, object oldValue)
        {
            return context.Web.Description;
        }
    }
}
