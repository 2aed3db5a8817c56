/*
 * Runs a culture-specific step once for each UI culture of the web and merges the results. If
 * Cultures is empty, it uses all of the web's supported UI cultures. Otherwise it uses the listed
 * codes that the web supports. Each call to ExecuteForCulture runs inside a UI culture scope for
 * that culture.
 */
using System.Collections.Generic;
using System.Globalization;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class ResourceSetupAction : SetupAction
    {
        protected ResourceSetupAction()
        {
        }
        protected ResourceSetupAction(string name) : base(name)
        {
        }

        /// <summary>
        /// List of Culture to be iterated through
        /// </summary>
        public string Cultures { get; set; }

        /// <summary>
        /// Called once per selected culture, while that culture is the current UI culture.
        /// </summary>
        protected abstract SetupActionResult ExecuteForCulture(SetupContext ctx, CultureInfo ci);

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            // Stays null if no culture is processed, for example when every listed code is
            // unsupported, and then null is returned.
            SetupActionResult result = null;

            if (string.IsNullOrEmpty(Cultures))
            {
                foreach (CultureInfo ci in ctx.Web.SupportedUICultures)
                {
                    // The lambda captures result, so each culture's outcome is combined into the
                    // running total across iterations.
                    CultureUtility.RunInUICultureScope(ci, () => { result = SetupActionResult.Combine(result, ExecuteForCulture(ctx, ci)); });
                }
            }
            else
            {
                // The parameter list is split into culture codes, such as "en-US" and "de-DE",
                // each handled in turn.
                string[] cultures = CommonUtility.SplitParameterList(Cultures);
                foreach (var code in cultures)
                {
                    // GetCultureInfo throws CultureNotFoundException for a code that is not a
                    // valid culture name, which ends the whole action.
                    CultureInfo ci = CultureInfo.GetCultureInfo(code);

                    if (!CultureUtility.IsCultureSupported(ctx.Web, ci))
                    {
                        // ignoring not supported cultures
                        continue;
                    }

                    CultureUtility.RunInUICultureScope(ci, () => { result = SetupActionResult.Combine(result, ExecuteForCulture(ctx, ci)); });
                }
            }
            return result;
        }
    }
}
