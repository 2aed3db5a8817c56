// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Security helpers. There are no identities to switch here: the code runs as the process does.
    /// </summary>
    public static partial class SPSecurity
    {
        [ThreadStatic]
        private static bool t_doNotCatchAccessDenied;

        [ThreadStatic]
        private static int t_suppressRedirect;

        public delegate void CodeToRunElevated();

        /// <summary>
        /// Runs the delegate.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }

        /// <summary>
        /// Whether access denied errors become the access denied response (SPUtility.HandleAccessDenied); kept per thread.
        /// </summary>
        public static bool CatchAccessDeniedException
        {
            get { return !t_doNotCatchAccessDenied; }
            set { t_doNotCatchAccessDenied = !value; }
        }

        internal static bool SuppressAccessDeniedRedirect
        {
            get { return t_suppressRedirect > 0; }
        }

        /// <summary>
        /// While in scope, access denied errors are thrown instead of ending the request.
        /// </summary>
        public sealed class SuppressAccessDeniedRedirectInScope : IDisposable
        {
            private bool m_disposed;

            public SuppressAccessDeniedRedirectInScope()
            {
                t_suppressRedirect++;
            }

            public void Dispose()
            {
                if (!m_disposed)
                {
                    m_disposed = true;
                    t_suppressRedirect--;
                }
            }
        }
    }
}
