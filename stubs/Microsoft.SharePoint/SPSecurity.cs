// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
namespace Microsoft.SharePoint
{
    /// <summary>
    /// Security helpers. There are no identities to switch here: the code runs as the process does.
    /// </summary>
    public static partial class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>
        /// Runs the delegate.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}
