/*
 * Registers the "Empty" parameter type, whose GetValue ignores both the context and any previous
 * value and always returns null.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Parameters
{
    [SetupParameter("Empty")]
    public sealed class EmptySetupParameter : SetupParameter
    {
        public EmptySetupParameter()
            : base("Empty")
        { }

        protected override object GetValue(SetupContext context, object oldValue)
        {
            return null;
        }
    }
}
