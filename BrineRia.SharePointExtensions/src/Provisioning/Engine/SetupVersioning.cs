/*
 * Records which version of a named setup definition has been applied to a SharePoint web, in the
 * web's property bag. The key is "bbprovisioning." followed by the lowercased definition name. The
 * stored version can also be cached in a SetupContext under "__VERSION". Missing names, missing
 * properties and unparseable versions all read as a null Version rather than raising errors.
 */
using System;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Engine
{
    internal static class SetupVersioning
    {
        private const string PropertyPrefix = "bbprovisioning.";
        private const string ContextKey = "__VERSION";


        internal static void AddCurrentVersionToContext(SetupContext ctx, SetupDefinition setupDef)
        {
            Version v = SetupVersioning.GetCurrentVersion(ctx, setupDef);
            // Stores null when no version has been recorded yet.
            ctx[SetupVersioning.ContextKey] = v;
        }

        
        internal static Version GetCurrentVersionFromContext(SetupContext ctx)
        {
            // Reads from the top-level context, and the cast requires the stored entry to be a
            // Version or null.
            return (Version)ctx.GetTopContext()[SetupVersioning.ContextKey];
        }


        internal static Version GetCurrentVersion(SetupContext ctx, SetupDefinition setupDef)
        {
            // Read current version from web properties.
            SPPropertyBag propBag = ctx.Web.Properties;

            // Current version
            string versionKey = GetDefinitionProperty(setupDef);
            if (String.IsNullOrEmpty(versionKey))
            {
                return null;
            }

            string versionString = propBag[versionKey];
            if (string.IsNullOrEmpty(versionString))
            {
                return null;
            }

            Version v;
            // Version.TryParse needs at least major.minor, so a stored value of "1" reads as no
            // version while "1.2" parses.
            if (!Version.TryParse(versionString, out v))
            {
                return null;
            }

            return v;
        }

        internal static void SetCurrentVersion(SetupContext ctx, SetupDefinition setupDef)
        {
            // Without ManageWeb permission on the web, nothing is written and only an info message
            // is logged.
            if (!ctx.Web.DoesUserHavePermissions(SPBasePermissions.ManageWeb))
            {
                ctx.Log.Info(string.Format("Version of template not updated due to permission"));
                return;
            }
            // Write new version to web properties

            // Current version
            string versionKey = GetDefinitionProperty(setupDef);
            if (versionKey == null)
            {                
                return;
            }

            // Setup version.
            string versionString = setupDef.Version;
            if (string.IsNullOrEmpty(versionString))
            {
                return;
            }

            Version v;
            if (!Version.TryParse(versionString, out v))
            {
                return;
            }

            // Update current version
            SPPropertyBag propBag = ctx.Web.Properties;
            // Writing v.ToString() normalises the text, so a definition version "01.2" is stored
            // as "1.2". Update persists the property bag, and without it the change would not be
            // saved.
            propBag[versionKey] = v.ToString();
            propBag.Update();

            ctx.Log.Info(string.Format("Updated Version of template to {0}", v.ToString()));

        }

        private static string GetDefinitionProperty(SetupDefinition setupDef)
        {
            if (String.IsNullOrEmpty(setupDef.Name))
            {
                return null;
            }

            // Lowercasing makes the key independent of the name's casing; for example, "Intranet"
            // and "INTRANET" both map to "bbprovisioning.intranet".
            return PropertyPrefix + setupDef.Name.ToLower();
        }
    }
}
