/*
 * Sets the access-request e-mail of the context web. The base Execute does the checks and the
 * write, and each subclass supplies only the address through GetEmail. The general action
 * evaluates its Email property. The disabled action always supplies an empty string, which clears
 * the address. Webs that inherit permissions are left unchanged.
 */
using Microsoft.SharePoint;
using System;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class RequestAccessSetupAction : SetupAction
    {
        /// <summary>
        /// Supplies the address to store. An empty string clears it.
        /// </summary>
        protected abstract string GetEmail(SetupContext ctx);

        internal RequestAccessSetupAction(string name) : base(name)
        {
        }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPWeb web = ctx.Web;
            // If web has unique permissions, RequestAccess should be configured.
            // Otherwise, Configuration SharePoint Object Model is not allowed
            if (!web.HasUniqueRoleAssignments)
            {
                // A web that inherits permissions returns NoChange before GetEmail is called, so
                // the Email property is never evaluated there.
                return SetupActionResult.Create(SetupResultLevel.NoChange);
            }

            string email = GetEmail(ctx);

            // The comparison ignores case, so "ADMIN" and "admin" count as equal and give NoChange
            // without writing.
            if (string.Equals(web.RequestAccessEmail, email, StringComparison.OrdinalIgnoreCase))
            {
                return SetupActionResult.Create(SetupResultLevel.NoChange);
            }

            web.RequestAccessEmail = email;

            // Reached only when the stored address differed from the new one.
            return SetupActionResult.Create(SetupResultLevel.Success);
        }
    }

    /// <summary>
    /// Sets RequestAccessEmail on a Security scope
    /// </summary>
    [SetupAction("RequestAccess")]
    public class GeneralRequestAccessSetupAction : RequestAccessSetupAction
    {
        public GeneralRequestAccessSetupAction()
            : base("RequestAccess")
        {
        }

        public SetupProperty Email { get; set; }

        protected override string GetEmail(SetupContext ctx)
        {
            // An unset Email gives an empty string, so this action then behaves like
            // RequestAccess-Disabled and clears the address.
            if (Email == null)
            {
                return string.Empty;
            }

            return ctx.Eval(Email);
        }
    }

    /// <summary>
    /// Removes RequestAccessEmail on a Security scope
    /// </summary>
    [SetupAction("RequestAccess-Disabled")]
    public class DisableRequestAccessSetupAction : RequestAccessSetupAction
    {
        public DisableRequestAccessSetupAction()
            : base("RequestAccess-Disabled")
        {
        }

        protected override string GetEmail(SetupContext ctx)
        {
            return string.Empty;
        }
    }
}
