using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Konfiguration beliebieger Properties eines Fields (typisiert und ohne Reflection).
    /// </summary>
    [SetupAction("Field-Configuration")]
    public sealed class FieldConfigurationSetupAction : DictionarySetupAction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FieldConfigurationSetupAction" /> class.
        /// </summary>
        public FieldConfigurationSetupAction()
            : base("Field-Configuration")
        {
        }

        /// <summary>
        /// Ausführung der Aktion
        /// </summary>
        /// <param name="ctx">Kontext</param>
        /// <returns>Ergebnis</returns>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            var field = ctx.GetSubobject<SPField>();
            // A missing field is not an error here. The action reports Ignored and touches
            // nothing.
            if (field == null)
            {
                return SetupActionResult.Ignored;
            }
            var properties = this.GetDictionary(ctx);
            // Each dictionary entry is applied to the field as a typed property.
            var changed = CommonUtility.UpdateObjectProperties(ctx, field, properties);

            // The result level follows whether any property value actually differed.
            return SetupActionResult.Create(changed);
        }
    }
}
