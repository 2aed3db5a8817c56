using System;
using System.Collections.Generic;
using System.Web.UI.WebControls.WebParts;

using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using BrineRia.Common.Logging;

using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Find webparts
    /// </summary>
    public abstract class FindWebPartSetupAction : CompositeSetupAction {
        /// <summary>
        /// Base for actions that first look up one web part on the current page by Title, Type,
        /// List and Zone, then hand the result (possibly null) to ExecuteInternal.
        /// </summary>
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(FindWebPartSetupAction));

        #region Properties
        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        public SetupProperty Title {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public String Type {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the list.
        /// </summary>
        /// <value>The list.</value>
        public SetupProperty List {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the zone.
        /// </summary>
        /// <value>The zone.</value>
        public String Zone {
            get;
            set;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name"></param>
        protected FindWebPartSetupAction(string name) : base(name) {
        }
        #endregion

        #region Override Methods
        /// <summary>
        /// Executes the loop.
        /// </summary>
        /// <returns></returns>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx) {
            // Without a web part manager in the context there is no page to search. In that case
            // ExecuteInternal is never called and the result is null.
            SPLimitedWebPartManager wpm = ctx.GetSubobject<SPLimitedWebPartManager>();
            if (wpm == null) {
                return null;
            }
            // The found part may be null. Each subclass decides whether that means create it,
            // ignore it or skip.
            WebPart webpart = TryFindWebPart(ctx, wpm);
            return ExecuteInternal(ctx, wpm, webpart);
        }

        /// <summary>
        /// Executes the internal.
        /// </summary>
        /// <param name="ctx">The CTX.</param>
        /// <param name="wpm">The web part manager.</param>
        /// <param name="wp">The WP.</param>
        /// <returns></returns>
        protected abstract SetupActionResult ExecuteInternal(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart wp);
        #endregion

        #region Protected Methods
        /// <summary>
        /// Run for webpart
        /// </summary>
        /// <param name="ctx"><see cref="SetupContext"/></param>
        /// <param name="webpart"><see cref="WebPart"/></param>
        /// <returns></returns>
        protected SetupActionResult RunForWebPart(SetupContext ctx, WebPart webpart) {
            // The type name is read before the try block so that the error log below can name the
            // part.
            string typeName = WebPartUtility.GetWebPartTypeName(webpart);

            SetupActionResult value = null;

            // Inner only partial setup context for sub action.
            SetupContext subCtx = new SetupContext(ctx, null, webpart);

            // Deleted-object exceptions propagate unless HandleObjectDeletedException accepts
            // them. Any other exception is only logged, so the method returns null and the caller
            // goes on.
            try {
                value = ExecuteSubactions(subCtx);
            } catch (ObjectDeletedScanException ex) {
                if (!HandleObjectDeletedException(subCtx, ex)) {
                    throw;
                }
            } catch (Exception ex) {
                if (ctx.Log.IsErrorEnabled) {
                    ctx.Log.Error(String.Format("Scan webpart '{0}' failed", typeName), ex);
                }
            }

            return value;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Try find webpart
        /// </summary>
        /// <param name="ctx">The CTX.</param>
        /// <param name="wpm">The web part manager.</param>
        /// <returns></returns>
        private WebPart TryFindWebPart(SetupContext ctx, SPLimitedWebPartManager wpm) {
            // Guid.Empty means no list filter. A List that is set but cannot be resolved throws
            // instead of matching any list.
            Guid listId = Guid.Empty;
            if (List != null) {
                String listName = ctx.Eval(this.List);
                SPList list = SharePointUtility.TryGetListByUrl(ctx.Web, listName, true);
                if (list == null) {
                    throw new SetupException("Failed to find list");
                }
                listId = list.ID;
            }

            String title = null;
            if (this.Title != null) {
                title = ctx.Eval(this.Title);
            }

            string type = Type;
            String zone = Zone;

            // Filters combine with AND, and any filter left null is skipped. With no filter set,
            // the first web part on the page matches. Only the first match in the manager's order
            // is returned.
            WebPart foundWebPart = null;
            foreach (WebPart wp in wpm.WebParts) {
                bool match = true;
                if (title != null) {
                    // Title compares case-insensitively, while Zone uses exact string equality.
                    match &= String.Equals(title, wp.Title, StringComparison.OrdinalIgnoreCase);
                }
                if (type != null) {
                    match &= WebPartUtility.HasType(wp, type);
                }
                if (listId != Guid.Empty) {
                    match &= WebPartUtility.GetListId(wp) == listId;
                }
                if (zone != null) {
                    match &= WebPartUtility.GetWebpartZone(wpm, wp) == zone;
                }
                if (match) {
                    foundWebPart = wp;
                    break;
                }
            }
            return foundWebPart;
        }
        #endregion
    }
}
