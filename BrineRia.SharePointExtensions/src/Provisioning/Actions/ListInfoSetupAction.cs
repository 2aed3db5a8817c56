/*
 * Sets a list's title and description from setup properties and skips the action when the context
 * holds no list. Depending on Cultures, the values are either evaluated once under the web's
 * culture and assigned directly, or written into the title and description user resources for a
 * set of languages. The list is saved once, and only when something changed.
 */
using System.Collections.Generic;
using System.Globalization;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("ListInfo")]
    [SetupAction("List-Info")]
    public sealed class ListInfoSetupAction : SetupAction
    {
        public ListInfoSetupAction()
            : base("List-Info")
        {
        }

        #region Title

        public SetupProperty Title { get; set; }

        #endregion

        #region Description

        public SetupProperty Description { get; set; }


        #endregion

        /// <summary>
        /// Passed to CultureUtilityEx, which chooses between the single web-culture mode and the
        /// per-language resource mode and supplies the language list for the latter.
        /// </summary>
        public string Cultures { get; set; }


        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();
            if (list == null) return SetupActionResult.Ignored;

            bool updateRequired = false;

            // In web-culture mode the lambda assigns the captured updateRequired, so changes made
            // inside it still reach the Update check below.
            if (CultureUtilityEx.UseWebCulture(Cultures))
            {
                CultureUtilityEx.RunWithWebCulture(ctx, () =>
                {
                    if (Title != null)
                    {
                        string title = ctx.Eval(Title);
                        if (list.Title != title)
                        {
                            list.Title = title;
                            updateRequired = true;
                        }
                    }

                    if (Description != null)
                    {
                        string desc = ctx.Eval(Description);
                        if (list.Description != desc)
                        {
                            list.Description = desc;
                            updateRequired = true;
                        }
                    }
                });
            }
            else
            {
                // Per-language mode: the same language list is used for both the title and the
                // description resources.
                IList<CultureInfo> supportedLanguages = CultureUtilityEx.GetLanguagesOrSupported(ctx.Web, Cultures, true);

                if (Title != null)
                {
                    // The |= keeps a true from the title even when the description reports no
                    // change.
                    updateRequired |= CultureUtilityEx.UpdateUserResource(ctx, Title, list.TitleResource, supportedLanguages);
                }

                if (Description != null)
                {
                    updateRequired |= CultureUtilityEx.UpdateUserResource(ctx, Description, list.DescriptionResource, supportedLanguages);
                }
            }

            if (updateRequired)
            {
                list.Update();
            }

            return SetupActionResult.Create(updateRequired);
        }
    }
}
