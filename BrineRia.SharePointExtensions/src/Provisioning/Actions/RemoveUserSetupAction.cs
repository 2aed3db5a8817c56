/*
 * Removes a resolved user from the users of the context web's site collection. An unknown user
 * logs a warning and yields NoChange. An exception during removal yields an Error result.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("User-Remove")]
    public sealed class RemoveUserSetupAction : BaseUserSetupAction
    {
        public RemoveUserSetupAction() {}

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPUser user;
            string userName;

            var web = ctx.Web;
            ResolveUser(ctx, web, out user, out userName);

            if (user == null)
            {
                ctx.Log.Warn($"User not found {userName}");
                return SetupActionResult.Create(SetupResultLevel.NoChange);
            }

            try
            {
                // SiteUsers holds the users of the whole site collection, so the removal is not
                // limited to this web.
                web.SiteUsers.RemoveByID(user.ID);
                return SetupActionResult.Create(SetupResultLevel.Success);
            }
            catch (System.Exception)
            {
                return SetupActionResult.Create(SetupResultLevel.Error, $"Could not remove sharepoint group '{user.Name}'.");
            }
        }
    }
}
