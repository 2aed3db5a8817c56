/*
 * Resolves a SharePoint user from the setup context and returns either the SPUser or a formatted
 * string. BaseUserValue calls the subclass's GetUser with the EnsureUser flag and returns null
 * when no user comes back. It returns the SPUser itself when Format is null and otherwise passes
 * it to SharePointUtility.FormatUser. Only EveryoneUserValue acts on the flag; the other
 * subclasses read a user from the context web or site.
 */
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Provisioning.Values
{
    public abstract class BaseUserValue : BaseValue
    {
        private string format;

        protected abstract SPUser GetUser(SetupContext ctx, object oldValue, bool ensure);

        public BaseUserValue(string name)
            : base(name)
        {
        }

        [Browsable(true)]
        public string Format
        {
            get { return format; }
            set { format = value; }
        }

        public bool? EnsureUser { get; set; }

        protected override object GetValue(SetupContext context, object oldValue)
        {
            // An unset EnsureUser counts as false.
            bool ensure = this.EnsureUser.GetValueOrDefault(false);
            SPUser user = this.GetUser(context, oldValue, ensure);
            if (user == null)
                return null;

            if (this.Format == null)
                return user;

            return SharePointUtility.FormatUser(user, this.Format);
        }
    }

    [SetupValue("CurrentUser")]
    public sealed class CurrentUserValue : BaseUserValue
    {
        public CurrentUserValue()
            : base("CurrentUser")
        {
        }

        protected override SPUser GetUser(SetupContext ctx, object oldValue, bool ensure)
        {
            return ctx.Web.CurrentUser;
        }
    }

    [SetupValue("Everyone")]
    public sealed class EveryoneUserValue : BaseUserValue
    {
        public EveryoneUserValue()
            : base("Everyone")
        {
        }

        protected override SPUser GetUser(SetupContext ctx, object oldValue, bool ensure)
        {
            if (ensure)
            {
                SPUser user = null;
                // SPWeb.EnsureUser can add the login to the web's users, so the call runs through
                // UnsafeUpdates.Run on the same web, and the result leaves the lambda through
                // user.
                UnsafeUpdates.Run(ctx.Web, () =>
                {
                    user = ctx.Web.EnsureUser(PrincipalUtility.GetEveryoneUserLogin());
                });
                return user;
            }
            else
            {
                // Without ensure only a lookup is done, and a null result makes GetValue return
                // null.
                return PrincipalUtility.FindEveryoneUser(ctx.Web);
            }
        }
    }

    [SetupValue("SiteOwner")]
    public sealed class SiteOwnerUserValue : BaseUserValue
    {
        public SiteOwnerUserValue()
            : base("SiteOwner")
        {
        }

        protected override SPUser GetUser(SetupContext ctx, object oldValue, bool ensure)
        {
            return ctx.Site.Owner;
        }
    }

    [SetupValue("SiteCoOwner")]
    public sealed class SiteCoOwnerUserValue : BaseUserValue
    {
        public SiteCoOwnerUserValue()
            : base("SiteCoOwner")
        {
        }

        protected override SPUser GetUser(SetupContext ctx, object oldValue, bool ensure)
        {
            return ctx.Site.SecondaryContact;
        }
    }
}
