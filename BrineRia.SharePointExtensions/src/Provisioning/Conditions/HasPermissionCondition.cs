using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    /// <summary>
    /// This condition tests if the current user has the given permissions on the current web.
    /// </summary>
    [SetupCondition("HasPermission")]
    public sealed class HasPermissionCondition : BaseCondition
    {
        public HasPermissionCondition()
            : base("HasPermission")
        {
        }

        [System.ComponentModel.Browsable(true)]
        public string Permissions { get; set; }        

        public override bool Check(SetupContext ctx)
        {
            bool result = false;

            // The permission string goes through ctx.Eval before it is parsed, so it may contain
            // context placeholders.
            var permissionsStr = ctx.Eval(Permissions);

            var permissions = PermissionUtility.ParsePermissions(permissionsStr);
            // Checks only the current user on ctx.Web, not the site collection.
            result = ctx.Web.DoesUserHavePermissions(permissions);

            return result;
        }
    }
}
