/*
 * Makes sure a user exists in the context web. The name is resolved through the base class, and
 * the user is created with EnsureUser only when the lookup finds nothing. The resulting SPUser can
 * be stored in the setup context under an evaluated key, for later actions.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("User-Ensure")]
    public sealed class EnsureUserSetupAction : BaseUserSetupAction
    {
        public EnsureUserSetupAction() {}

        public SetupProperty ContextKey { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPUser user;
            string userName;

            var web = ctx.Web;
            ResolveUser(ctx, web, out user, out userName);
            // Captured before EnsureUser runs, so an existing user reports NoChange and a newly
            // ensured one reports Success.
            bool found = user != null;

            if (user == null)
            {
                try
                {
                    // EnsureUser writes to the web, so it runs inside UnsafeUpdates.Run. Any
                    // exception returns an Error result before the context key is set.
                    UnsafeUpdates.Run(web, () =>
                    {
                        user = web.EnsureUser(userName);
                    });
                }
                catch (System.Exception)
                {
                    return SetupActionResult.Create(SetupResultLevel.Error, $"Could not ensure user '{userName}'.");
                }
            }
            else
            {
                ctx.Log.Debug($"User found {userName}");
            }

            if (ContextKey != null)
            {
                var key = ctx.Eval(ContextKey);
                // The user is stored only when the key evaluates to a non-null value.
                if (key != null)
                {
                    ctx[key] = user;
                }
            }

            return SetupActionResult.Create(found ? SetupResultLevel.NoChange : SetupResultLevel.Success);
        }
    }
}
