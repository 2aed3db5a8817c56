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
            ctx[SetupVersioning.ContextKey] = v;
        }

        
        internal static Version GetCurrentVersionFromContext(SetupContext ctx)
        {
            return (Version)ctx.GetTopContext()[SetupVersioning.ContextKey];
        }


        internal static Version GetCurrentVersion(SetupContext ctx, SetupDefinition setupDef)
        {
            // Read current version from web properties.
            SPPropertyBag propBag = ctx.Web.Properties;

            // Current version
            string vk = GetDefinitionProperty(setupDef);
            if (String.IsNullOrEmpty(vk))
            {
                return null;
            }

            string vs = propBag[vk];
            if (string.IsNullOrEmpty(vs))
            {
                return null;
            }

            Version v;
            if (!Version.TryParse(vs, out v))
            {
                return null;
            }

            return v;
        }

        internal static void SetCurrentVersion(SetupContext ctx, SetupDefinition setupDef)
        {
            if (!ctx.Web.DoesUserHavePermissions(SPBasePermissions.ManageWeb))
            {
                ctx.Log.Info(string.Format("Version of template not updated due to permission"));
                return;
            }
            // Write new version to web properties

            // Current version
            string vk = GetDefinitionProperty(setupDef);
            if (vk == null)
            {                
                return;
            }

            // Setup version.
            string vs = setupDef.Version;
            if (string.IsNullOrEmpty(vs))
            {
                return;
            }

            Version v;
            if (!Version.TryParse(vs, out v))
            {
                return;
            }

            // Update current version
            SPPropertyBag propBag = ctx.Web.Properties;
            propBag[vk] = v.ToString();
            propBag.Update();

            ctx.Log.Info(string.Format("Updated Version of template to {0}", v.ToString()));

        }

        private static string GetDefinitionProperty(SetupDefinition setupDef)
        {
            if (String.IsNullOrEmpty(setupDef.Name))
            {
                return null;
            }

            string vk = PropertyPrefix + setupDef.Name.ToLower();
            return vk;
        }
    }
}
