/*
 * Hides an existing user in the UI by setting the hidden flag on the user's entry in the site user
 * information list. An unknown user logs an info message and gives NoChange rather than an error.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("User-Hide")]
    public sealed class HideUserSetupAction : BaseUserSetupAction
    {
        public HideUserSetupAction() {}

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPUser user;
            string userName;

            var web = ctx.Web;
            ResolveUser(ctx, web, out user, out userName);

            if (user == null)
            {
                ctx.Log.Info($"User not found {userName}");
                return SetupActionResult.Create(SetupResultLevel.NoChange);
            }

            try
            {
                // A user who is already hidden skips the write but still returns Success, not
                // NoChange.
                if (!user.IsHiddenInUI)
                {
                    // The item is looked up by the user's ID in the user information list.
                    // SystemUpdate then saves it without recording a normal user edit.
                    var item = ctx.Web.SiteUserInfoList.GetItemById(user.ID);
                    item[SPBuiltInFieldId.UserInfoHidden] = true;
                    item.SystemUpdate();
                }

                return SetupActionResult.Create(SetupResultLevel.Success);
            }
            catch (System.Exception)
            {
                return SetupActionResult.Create(SetupResultLevel.Error, $"Could not rename sharepoint group '{user.Name}'.");
            }
        }
    }
}
