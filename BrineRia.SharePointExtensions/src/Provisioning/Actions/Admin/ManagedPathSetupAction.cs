/*
 * Ensures a managed path exists on the context's web application. The path is evaluated from the
 * context and the prefix type is parsed from Type. If a prefix with the same name already exists,
 * the action returns no change; otherwise it adds the prefix and returns a created or error
 * result.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.ComponentModel;
using System.Linq;

namespace BrineRia.SharePointExtensions.Provisioning.Actions.Admin
{
    [SetupAction("ManagedPath")]
    public sealed class ManagedPathSetupAction : SetupAction
    {
        public ManagedPathSetupAction()
            : base("ManagedPath")
        {
        }

        [Browsable(true)]
        public SetupProperty Path { get; set; }

        [Browsable(true)]
        public string Type { get; set; }




        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SetupActionResult action = null;
            var webApp = ctx.WebApplication;
            var managedPath = ctx.Eval(this.Path);
            // Without Type, the path is added as a wildcard inclusion. Type is parsed
            // case-insensitively, so "explicitinclusion" works, and an unknown name throws before
            // any lookup.
            var type = SPPrefixType.WildcardInclusion;
            if (this.Type != null)
            {
                type = (SPPrefixType)Enum.Parse(typeof(SPPrefixType), Type, true);
            }
            // The name comparison is exact and case-sensitive, so "Sites" and "sites" count as
            // different paths here.
            var mp = webApp.Prefixes.FirstOrDefault(prefix => prefix.Name == managedPath);
            if (mp != null)
            {
                ctx.Log.Info($"Managed Path {managedPath} already exists");
                return SetupActionResult.NoChange;
            }
            try
            {
                mp = webApp.Prefixes.Add(managedPath, type);
                ctx.Log.Info($"Managed Path created {managedPath} ");
                action = SetupActionResult.Create(true, $"Created Managed path {managedPath}");
            }
            catch (Exception ex)
            {
                ctx.Log.Error($"Failed to set managed path {managedPath}", ex);
                action = SetupActionResult.CreateError($"Failed to set managed path {managedPath}");
            }

            return action;
        }
    }
}
