using System.Collections.Generic;
using System.Globalization;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Konfiguration von Feld-Informationen wie Titel, Beschreibungen
    /// und Gruppe.
    /// </summary>
    [SetupAction("Field-Info")]
    public sealed class FieldInfoSetupAction : SetupAction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FieldInfoSetupAction" /> class.
        /// </summary>
        public FieldInfoSetupAction()
            : base("Field-Info")
        {
        }

        /// <summary>
        /// List of all cultures to configure, or an empty string if the web default language is
        /// the only one to use or to look for the environment variable CULTURE (active or default).
        /// </summary>
        public string Cultures { get; set; }
        /// <summary>
        /// Gets or sets the title of the field.
        /// <value>Text for default culture.</value>
        /// </summary>
        public SetupProperty Title { get; set; }
        /// <summary>
        /// Gets or sets the description of the field.
        /// <value>Text for default culture.</value>
        /// </summary>
        public SetupProperty Description { get; set; }
        /// <summary>
        /// Gets or sets the group of the field.
        /// </summary>
        public SetupProperty Group { get; set; }

        /// <summary>
        /// Führt die Aktion aus.
        /// </summary>
        /// <param name="ctx">Kontext.</param>
        /// <returns>Ergebnis.</returns>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            // The field comes from the enclosing action; with no field in the context the action
            // is skipped instead of failing.
            SPField field = ctx.GetSubobject<SPField>();
            if (field == null)
            {
                return SetupActionResult.Ignored;
            }
            bool updateRequired = false;
            // With no explicit cultures, the plain properties are written while the web culture is
            // active, so the texts land in the web's default language.
            if (CultureUtilityEx.UseWebCulture(this.Cultures))
            {
                CultureUtilityEx.RunWithWebCulture(ctx, delegate()
                {
                    if (this.Title != null)
                    {
                        string val = ctx.Eval(this.Title);
                        // Comparing before assigning keeps updateRequired false on a rerun with
                        // equal values, so the result then reports NoChange.
                        if (field.Title != val)
                        {
                            field.Title = val;
                            updateRequired = true;
                        }
                    }
                    if (this.Description != null)
                    {
                        string val = ctx.Eval(this.Description);
                        if (field.Description != val)
                        {
                            field.Description = val;
                            updateRequired = true;
                        }
                    }
                    if (this.Group != null)
                    {
                        string val = ctx.Eval(this.Group);
                        if (field.Group != val)
                        {
                            field.Group = val;
                            updateRequired = true;
                        }
                    }
                });
            }
            else
            {
                // Otherwise each listed or supported culture gets its own text through the
                // resource objects, and any change is ORed into updateRequired.
                IList<CultureInfo> cultures = CultureUtilityEx.GetLanguagesOrSupported(ctx.Web, Cultures, true);
                if (Title != null)
                {
                    updateRequired |= CultureUtilityEx.UpdateUserResource(ctx, Title, field.TitleResource, cultures);
                }
                if (Description != null)
                {
                    updateRequired |= CultureUtilityEx.UpdateUserResource(ctx, Description, field.DescriptionResource, cultures);
                }
                // Group is not a localized resource, so it is set once whatever the cultures.
                if (Group != null)
                {
                    string val = ctx.Eval(Group);
                    if (field.Group != val)
                    {
                        field.Group = val;
                        updateRequired = true;
                    }
                }
            }

            // Default reports a change; NoChange means every given value was already equal.
            return SetupActionResult.Create(updateRequired? SetupResultLevel.Default : SetupResultLevel.NoChange );
        }
    }

}
