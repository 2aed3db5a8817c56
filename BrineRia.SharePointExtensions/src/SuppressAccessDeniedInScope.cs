using System;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions
{
        /// <summary>
        /// Suppresses the <see cref="SPSecurity.CatchAccessDeniedException"/> behaviour.
        /// </summary>
        /// <remarks>
        /// This class is used to ensure that the <see cref="SPSecurity.CatchAccessDeniedException"/> 
        /// behaviour is restored when an access denied exception is raised. The behaviour can be scoped using
        /// a using clause, this will ensure that the original behaviour is restored.
        /// </remarks>
        /// 
        /// <example>
        /// <code>
        ///   using(new SuppressAccessDeniedInScope())
        ///   {
        ///     var site = new SPSite("http://foo");
        ///   }
        /// </code>
        /// </example>
        [Obsolete("Use Microsoft.SharePoint.SPSecurity.SuppressAccessDeniedRedirectInScope")]
        public class SuppressAccessDeniedInScope : IDisposable
        {
            // keep track of the original setting of AccessDeniedException
            private bool originalCatchAccessDeniedSetting;

            // keep track of disposed
            private bool disposed;

            /// <summary>
            /// Initializes a new instance of the <see cref="SuppressAccessDeniedInScope"/> class. 
            /// </summary>
            /// <remarks>
            /// Sets <see cref="SPSecurity.CatchAccessDeniedException"/> to false.
            /// </remarks>
            public SuppressAccessDeniedInScope()
            {
                // The current value is saved before it is forced to false. Dispose then restores
                // whatever was in effect, including a value set by an enclosing scope, so nested
                // scopes must be disposed innermost first.
                originalCatchAccessDeniedSetting = SPSecurity.CatchAccessDeniedException;
                SPSecurity.CatchAccessDeniedException = false;
            }

            /// <summary>
            /// Restores the original <see cref="SPSecurity.CatchAccessDeniedException"/> value.
            /// </summary>
            public void Dispose()
            {
                // Repeated Dispose calls do nothing, so the saved value is restored at most once.
                // Without a using or a Dispose call the setting stays false, because this class
                // declares no finalizer.
                if (disposed)
                {
                    return;
                }

                disposed = true;
                SPSecurity.CatchAccessDeniedException = originalCatchAccessDeniedSetting;
                GC.SuppressFinalize(this);
            }


        }
}
