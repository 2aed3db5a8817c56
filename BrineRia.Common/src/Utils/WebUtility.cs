using System;
using System.Web;
using System.Web.Caching;
using System.Web.UI;

namespace BrineRia.Common.Utils
{
    /// <summary>
    /// Web helpers.
    /// </summary>
    public static class WebUtility
    {
        /// <summary>
        /// The cache of the current application (also outside of a request).
        /// </summary>
        public static Cache Cache
        {
            // HttpRuntime.Cache needs no HttpContext, so it also works in timer jobs and
            // background threads.
            get { return HttpRuntime.Cache; }
        }

        /// <summary>
        /// The control with id <paramref name="id"/> in <paramref name="root"/> or below it; null if there is none.
        /// </summary>
        public static Control FindControlRecursive(Control root, string id)
        {
            // A null root means no match, so callers can pass an optional parent.
            if (root == null)
            {
                return null;
            }
            // The search is depth first with the root itself first, and the first match wins. A
            // null id matches the first control without an ID.
            if (root.ID == id)
            {
                return root;
            }
            foreach (Control child in root.Controls)
            {
                Control found = FindControlRecursive(child, id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
