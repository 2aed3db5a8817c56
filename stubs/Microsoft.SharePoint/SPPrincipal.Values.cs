// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
namespace Microsoft.SharePoint
{
    public abstract partial class SPPrincipal
    {
        /// <summary>
        /// A user as its login name, a group as its name (the setup values CurrentUser, SiteOwner, AssociatedOwnerGroup, ...
        /// without Format reach a text property this way).
        /// </summary>
        public override string ToString()
        {
            return LoginName;
        }
    }
}
