/*
 * Lets code that reads HttpContext.Current and SPContext run against a chosen web, list, file or
 * item by swapping in a synthetic HttpContext whose URL points at it. Each constructor builds that
 * URL, creates the SPContext for it and stores the context in the new HttpContext's Items under
 * DefaultSPContext. Dispose puts back whatever HttpContext was current before. Use the wrapper in
 * a using block, and dispose nested wrappers in reverse order.
 */
using Microsoft.SharePoint;
using System;
using System.Text;
using System.Web;
using BrineRia.Common.Logging;
using System.Threading;
using System.Security.Principal;

namespace BrineRia.SharePointExtensions
{
    public sealed class SPContextWrapper : IDisposable
    {
        /// <summary>
        /// The HttpContext that was current at construction, which may be null; Dispose restores
        /// it.
        /// </summary>
        private HttpContext originalContext;
        private SPContext spctx;

        public SPContextWrapper(SPWeb web)
        {
            CreateSPContext(web);
        }

        public SPContextWrapper(SPWeb web, Guid listId, int itemId)
        {
            CreateSPContext(web, null, null, listId, itemId);
        }

        public SPContextWrapper(SPFile file)
        {
            // A file outside a document library gets a context with only the web and the file URL,
            // with no list or item.
            if (file.InDocumentLibrary)
                CreateSPContext(file.Web, file.Url, null, file.DocumentLibrary.ID, file.Item.ID);
            else
                CreateSPContext(file.Web, file.Url, null);
        }

        public SPContextWrapper(SPList list)
        {
            // An item id of 0 gives a list-level context addressed at the root folder URL.
            CreateSPContext(list.ParentWeb, list.RootFolder.Url, null, list.ID, 0);
        }

        public SPContextWrapper(SPList list, int itemId)
        {
            CreateSPContext(list.ParentWeb, list.RootFolder.Url, null, list.ID, itemId);
        }

        public SPContextWrapper(SPListItem item)
        {
            CreateSPContext(item.Web, item.Url, null, item.ParentList.ID, item.ID);
        }

        public SPContextWrapper(SharePointContext spctx)
        {
            CreateSPContext(spctx.Web);
        }

        public SPContext SharePointContext
        {
            get { return spctx; }
        }

        private void CreateSPContext(SPWeb web)
        {
            CreateSPContext(web, web.Url, string.Empty);
        }

        private void CreateSPContext(SPWeb web, string url, string queryString)
        {
            HttpContext context = CreateHttpContext(web, url, queryString);
            // Created after HttpContext.Current has been swapped, then cached in Items under
            // DefaultSPContext so that later lookups on this context return it.
            spctx = SPContext.GetContext(web);
            context.Items["DefaultSPContext"] = spctx;
        }

        private void CreateSPContext(SPWeb web, string url, string queryString, Guid listId, int itemId)
        {
            HttpContext context = CreateHttpContext(web, url, queryString);
            spctx = SPContext.GetContext(context, itemId, listId, web);
            context.Items["DefaultSPContext"] = spctx;
        }

        private HttpContext CreateHttpContext(SPWeb web, string url, string queryString)
        {
            // Saved before the swap; each wrapper restores only the context it replaced.
            this.originalContext = HttpContext.Current;

            // A null url falls back to the web URL; otherwise SharePointUtility.GetFullUrl builds
            // the URL from the web and the given path.
            string fullUrl = (url != null) ? SharePointUtility.GetFullUrl(web, url) : web.Url;
            // Response output goes to TextWriter.Null, so anything written to it is discarded.
            HttpContext newContext = new HttpContext(new HttpRequest(string.Empty, fullUrl, queryString) { ContentEncoding = new System.Text.UTF8Encoding() }, new HttpResponse(System.IO.TextWriter.Null));
            HttpContext.Current = newContext;
            // Code that reads the context's User sees the thread's current principal.
            newContext.User = Thread.CurrentPrincipal;
            // Lookups of these item keys on the new context find the given web and its site.
            newContext.Items["HttpHandlerSPWeb"] = web;
            newContext.Items["HttpHandlerSPSite"] = web.Site;

            return newContext;
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Only restores the previous context; the SPWeb and the SPContext stay owned by the
            // caller.
            HttpContext.Current = this.originalContext;
        }
    }
    #endregion
}
