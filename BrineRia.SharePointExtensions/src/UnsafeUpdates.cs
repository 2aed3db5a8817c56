using System;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// Utility class to allow unsafe updates to be made against SharePoint objects.
    /// </summary>
    public sealed class UnsafeUpdates
    {
        #region delegates

        public delegate void CodeToRun(); 

        #endregion

        #region public methods

        /// <summary>
        /// Allows unsafe updates in the context of the specified SPWeb object.
        /// </summary>
        /// <param name="web">The SPWeb object to enabled unsafe updates on.</param>
        /// <param name="secureCode">A delegate representing the actual operation that will be performed under the execution of a block allowing unsafe updates.</param>
        public static void Run(SPWeb web, CodeToRun secureCode)
        {
            if (web == null)
            {
                throw new ArgumentNullException("web");
            }
            if (secureCode == null)
            {
                throw new ArgumentNullException("secureCode");
            }

            // The saved value, not false, is put back in finally. A nested Run therefore leaves an
            // enclosing caller's setting intact, even when secureCode throws.
            bool originalWebAllowUnsafeUpdates = web.AllowUnsafeUpdates;

            try
            {
                web.AllowUnsafeUpdates = true;
                secureCode();
            }
            catch
            {
                throw;
            }
            finally
            {
                web.AllowUnsafeUpdates = originalWebAllowUnsafeUpdates;
            }
        }

        /// <summary>
        /// Allows unsafe updates in the context of the specified SPSite object.
        /// </summary>
        /// <param name="site">The SPSite object to enabled unsafe updates on.</param>
        /// <param name="secureCode">A delegate representing the actual operation that will be performed under the execution of a block allowing unsafe updates.</param>
        public static void Run(SPSite site, CodeToRun secureCode)
        {
            if (site == null)
            {
                throw new ArgumentNullException("site");
            }
            if (secureCode == null)
            {
                throw new ArgumentNullException("secureCode");
            }

            bool originalSiteAllowUnsafeUpdates = site.AllowUnsafeUpdates;

            try
            {
                site.AllowUnsafeUpdates = true;
                secureCode();
            }
            catch
            {
                throw;
            }
            finally
            {
                site.AllowUnsafeUpdates = originalSiteAllowUnsafeUpdates;
            }
        }

        /// <summary>
        /// Allows unsafe updates on the specified SPSite and SPWeb objects.
        /// </summary>
        /// <param name="site">The SPSite with unsafe updates selected.</param>
        /// <param name="web">The SPWeb with unsafe updates seleceted.</param>
        /// <param name="secureCode">A delegate representing the actual operation that will be performed under the execution of a block allowing unsafe updates.</param>
        public static void Run(SPSite site, SPWeb web, CodeToRun secureCode)
        {
            // web is not checked. A null web throws NullReferenceException while being read,
            // before anything is changed.
            if (site == null)
            {
                throw new ArgumentNullException("site");
            }
            if (secureCode == null)
            {
                throw new ArgumentNullException("secureCode");
            }

            // Both original values are read before either is changed, so a failure while reading
            // web leaves site untouched.
            bool originalSiteAllowUnsafeUpdates = site.AllowUnsafeUpdates;
            bool originalWebAllowUnsafeUpdates = web.AllowUnsafeUpdates;

            try
            {
                site.AllowUnsafeUpdates = true;

                web.AllowUnsafeUpdates = true;

                secureCode();
            }
            catch
            {
                throw;
            }
            finally
            {
                // Restored in the reverse order of setting.
                web.AllowUnsafeUpdates = originalWebAllowUnsafeUpdates;

                site.AllowUnsafeUpdates = originalSiteAllowUnsafeUpdates;
            }
        }

        /// <summary>
        /// Allows unsafe updates in the context of the specified context object.
        /// </summary>
        /// <param name="spctx">The context object to enabled unsafe updates on.</param>
        /// <param name="secureCode">A delegate representing the actual operation that will be performed under the execution of a block allowing unsafe updates.</param>
        public static void Run(SharePointContext spctx, CodeToRun secureCode)
        {
            // A null spctx throws NullReferenceException rather than ArgumentNullException.
            Run(spctx.Site, spctx.Web, secureCode);
        }
        public static void Run(Microsoft.SharePoint.SPContext spctx, CodeToRun secureCode)
        {
            Run(spctx.Site, spctx.Web, secureCode);
        }

        /// <summary>
        /// Runs a delegate with the original AllowUnsafeUpdates setting of the <paramref name="web"/> object.
        /// </summary>
        /// <param name="web">The object with AllowUnsafeUpdates setting.</param>
        /// <param name="secureCode">A delegate representing the actual operation that will be performed under the original AllowUnsafeUpdates setting</param>
        public static void Restore(SPWeb web, CodeToRun secureCode)
        {
            if (web == null)
            {
                throw new ArgumentNullException("web");
            }
            if (secureCode == null)
            {
                throw new ArgumentNullException("secureCode");
            }

            // The flag is not changed here. secureCode may change it freely, and the value
            // captured now is put back afterwards, even on an exception.
            bool originalWebAllowUnsafeUpdates = web.AllowUnsafeUpdates;

            try
            {
                secureCode();
            }
            catch
            {
                throw;
            }
            finally
            {
                web.AllowUnsafeUpdates = originalWebAllowUnsafeUpdates;
            }
        }

        /// <summary>
        /// Runs a delegate with the original AllowUnsafeUpdates setting of the <paramref name="site"/> object.
        /// </summary>
        /// <param name="site">The object with AllowUnsafeUpdates setting.</param>
        ///  <param name="secureCode">A delegate representing the actual operation that will be performed under the original AllowUnsafeUpdates setting</param>
        public static void Restore(SPSite site, CodeToRun secureCode)
        {
            if (site == null)
            {
                throw new ArgumentNullException("site");
            }
            if (secureCode == null)
            {
                throw new ArgumentNullException("secureCode");
            }

            bool originalSiteAllowUnsafeUpdates = site.AllowUnsafeUpdates;

            try
            {
                secureCode();
            }
            catch
            {
                throw;
            }
            finally
            {
                site.AllowUnsafeUpdates = originalSiteAllowUnsafeUpdates;
            }
        }

        /// <summary>
        /// Runs a delegate with the original AllowUnsafeUpdates setting of the <paramref name="site"/> object.
        /// </summary>
        /// <param name="site">The object with AllowUnsafeUpdates setting.</param>
        /// <param name="web">The object with AllowUnsafeUpdates setting.</param>
        ///  <param name="secureCode">A delegate representing the actual operation that will be performed under the original AllowUnsafeUpdates setting</param>
        public static void Restore(SPSite site, SPWeb web, CodeToRun secureCode)
        {
            if (site == null)
            {
                throw new ArgumentNullException("site");
            }
            if (secureCode == null)
            {
                throw new ArgumentNullException("secureCode");
            }

            // As in Run, web is not null-checked, and both values are captured before secureCode
            // runs.
            bool originalSiteAllowUnsafeUpdates = site.AllowUnsafeUpdates;
            bool originalWebAllowUnsafeUpdates = web.AllowUnsafeUpdates;

            try
            {
                secureCode();
            }
            catch
            {
                throw;
            }
            finally
            {
                web.AllowUnsafeUpdates = originalWebAllowUnsafeUpdates;
                site.AllowUnsafeUpdates = originalSiteAllowUnsafeUpdates;
            }
        }

        /// <summary>
        /// Runs a delegate with the oringal AllowUnsafeUpdates settings of the <paramref name="spctx"/> object.
        /// </summary>
        /// <param name="spctx">The context with the objects with AllowUnsafeUpdates setting.</param>
        /// <param name="secureCode">A delegate representing the actual operation that will be performed under the original AllowUnsafeUpdates setting</param>
        public static void Restore(SharePointContext spctx, CodeToRun secureCode)
        {
            Restore(spctx.Site, spctx.Web, secureCode);
        }
        public static void Restore(Microsoft.SharePoint.SPContext spctx, CodeToRun secureCode)
        {
            Restore(spctx.Site, spctx.Web, secureCode);
        }

        /// <summary>
        /// The setting takes effect as soon as the object is created. The returned object must be
        /// disposed, usually with using, for the previous value to come back.
        /// </summary>
        public static IDisposable Allow(SPSite site, SPWeb web)
        {
            return new AllowUnsafeUpdatesOnSiteAndWeb(site, web, true);
        }

        public static IDisposable Prevent(SPSite site, SPWeb web)
        {
            return new AllowUnsafeUpdatesOnSiteAndWeb(site, web, false);
        }

        public static IDisposable Set(SPSite site, SPWeb web, bool allow)
        {
            return new AllowUnsafeUpdatesOnSiteAndWeb(site, web, allow);
        }

        public static IDisposable Allow(SPWeb web)
        {
            return new AllowUnsafeUpdatesOnWeb(web, true);
        }

        public static IDisposable Prevent(SPWeb web)
        {
            return new AllowUnsafeUpdatesOnWeb(web, false);
        }

        public static IDisposable Set(SPWeb web, bool allow)
        {
            return new AllowUnsafeUpdatesOnWeb(web, allow);
        }

        public static IDisposable Allow(SPSite site)
        {
            return new AllowUnsafeUpdatesOnSite(site, true);
        }

        public static IDisposable Prevent(SPSite site)
        {
            return new AllowUnsafeUpdatesOnSite(site, false);
        }

        public static IDisposable Set(SPSite site, bool allow)
        {
            return new AllowUnsafeUpdatesOnSite(site, allow);
        }
        #endregion

        #region helper classes

        /// <summary>
        /// The flag is changed and recorded only when the requested value differs from the current
        /// one. If they match, Dispose does nothing, and a change made by other code inside the
        /// scope is left in place. Each Dispose call restores the saved value again.
        /// </summary>
        private sealed class AllowUnsafeUpdatesOnWeb : IDisposable
        {
            private SPWeb _web;
            private bool _originalAllowUnsafeUpdates;
            private bool _allowUnsafeUpdatesChanged;

            internal AllowUnsafeUpdatesOnWeb(SPWeb web, bool allowUnsafeUpdates)
            {
                // A null web throws NullReferenceException here, before any state is kept.
                if (allowUnsafeUpdates != web.AllowUnsafeUpdates)
                {
                    _web = web;
                    _originalAllowUnsafeUpdates = web.AllowUnsafeUpdates;

                    _allowUnsafeUpdatesChanged = true;
                    web.AllowUnsafeUpdates = allowUnsafeUpdates;
                }
            }

            #region IDisposable Members

            void IDisposable.Dispose()
            {
                if (_allowUnsafeUpdatesChanged)
                {
                    _web.AllowUnsafeUpdates = _originalAllowUnsafeUpdates;
                }
            }

            #endregion
        }

        private class AllowUnsafeUpdatesOnSite : IDisposable
        {
            private SPSite site;
            private bool originalAllowUnsafeUpdates;
            private bool allowUnsafeUpdatesChanged;

            internal AllowUnsafeUpdatesOnSite(SPSite site, bool allowUnsafeUpdates)
            {
                // Same rule as the web variant: if the value already matches, nothing is recorded
                // and Dispose leaves site alone.
                if (allowUnsafeUpdates != site.AllowUnsafeUpdates)
                {
                    this.site = site;
                    originalAllowUnsafeUpdates = site.AllowUnsafeUpdates;

                    allowUnsafeUpdatesChanged = true;
                    site.AllowUnsafeUpdates = allowUnsafeUpdates;
                }
            }

            #region IDisposable Members

            void IDisposable.Dispose()
            {
                if (allowUnsafeUpdatesChanged)
                {
                    site.AllowUnsafeUpdates = originalAllowUnsafeUpdates;
                }
            }

            #endregion
        }

        private class AllowUnsafeUpdatesOnSiteAndWeb : IDisposable
        {
            private SPSite site;
            private bool originalAllowUnsafeUpdatesSite;
            private bool allowUnsafeUpdatesChangedSite;

            private SPWeb web;
            private bool originalAllowUnsafeUpdatesWeb;
            private bool allowUnsafeUpdatesChangedWeb;

            /// <summary>
            /// Site and web are checked separately, so either one may be left untouched. Site is
            /// set first, and Dispose also restores site before web.
            /// </summary>
            internal AllowUnsafeUpdatesOnSiteAndWeb(SPSite site, SPWeb web, bool allowUnsafeUpdates)
            {
                // do this if we need to change the AllowUnsafeUpdates property on the SPSite object
                if (allowUnsafeUpdates != site.AllowUnsafeUpdates)
                {
                    this.site = site;
                    originalAllowUnsafeUpdatesSite = site.AllowUnsafeUpdates;

                    allowUnsafeUpdatesChangedSite = true;
                    site.AllowUnsafeUpdates = allowUnsafeUpdates;
                }

                // do this if we need to change the AllowUnsafeUpdates property on the SPWeb object
                if (allowUnsafeUpdates != web.AllowUnsafeUpdates)
                {
                    this.web = web;
                    originalAllowUnsafeUpdatesWeb = web.AllowUnsafeUpdates;

                    allowUnsafeUpdatesChangedWeb = true;
                    web.AllowUnsafeUpdates = allowUnsafeUpdates;
                }
            }

            #region IDisposable Members

            void IDisposable.Dispose()
            {
                if (allowUnsafeUpdatesChangedSite)
                {
                    site.AllowUnsafeUpdates = originalAllowUnsafeUpdatesSite;
                }

                if (allowUnsafeUpdatesChangedWeb)
                {
                    web.AllowUnsafeUpdates = originalAllowUnsafeUpdatesWeb;
                }
            }

            #endregion
        }

        #endregion
    }

}
