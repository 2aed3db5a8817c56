/*
 * Base for actions that add a web part when none matches and then configure it.
 * FindWebPartSetupAction supplies the match. If the match is null, ExecuteInternal creates and
 * places a part, then calls the ConfigureWebPart hook that subclasses override, and finally runs
 * the subactions on the part through RunForWebPart. A new part is built from a list, an imported
 * definition or a type name, in that order of priority. The Delete flag instead turns the action
 * into a removal that reuses RemoveWebPartSetupAction.DeleteWebPart.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

using BrineRia.Common.Logging;

using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Action for deal with webparts
    /// </summary>
    public abstract class WebPartSetupAction : FindWebPartSetupAction {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(WebPartSetupAction));

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name"></param>
        protected WebPartSetupAction(string name) : base(name) {
        }

        #endregion

        #region Public Properties

		/// <summary>
		/// Gets or sets the zone index.
		/// </summary>
		/// <value>The zone index.</value>
		public int ZoneIndex {
			// Position within the zone, passed to AddWebPart; it is used only when a new part is
			// added, defaults to 0, and an existing part keeps its place.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the name of the view.
		/// </summary>
		/// <value>The name of the view.</value>
		public SetupProperty ViewName {
			// Read only for XSLT list view parts. Empty selects the list's default view; a value
			// starting with "{" is parsed as a view GUID; one starting with "#" gives a view base
			// ID after the "#"; anything else is a view name.
			get;
			set;
		}

        /// <summary>
        /// Gets or sets the definition.
        /// </summary>
        /// <value>The definition.</value>
        public SetupProperty Definition {
            // Web part definition passed to WebPartUtility.ImportWebpart; it is used only when
            // List is not set.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets if web part should be deleted
        /// </summary>
        public bool Delete {
            get;
            set;
        }

        #endregion

        #region Protected Methods

		/// <summary>
		/// Executes the internal.
		/// </summary>
		/// <param name="ctx">The CTX.</param>
		/// <param name="wpm">The web part manager.</param>
		/// <param name="wp">The wp.</param>
		/// <returns></returns>
		protected override SetupActionResult ExecuteInternal(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart wp) {
            // The delete path returns before any creation, so a missing part ends as Ignored
            // instead of being created; each use also logs a warning.
            if (this.Delete) {
                ctx.Log.Warn("Please use action Webpart-Remove to delete a webpart");
                if (wp == null) {
                    ctx.Log.Debug(String.Format("Web part '{0} ({1})' not found", Title, Type));
                    return SetupActionResult.Create(SetupResultLevel.Ignored);
                }
                RemoveWebPartSetupAction.DeleteWebPart(ctx, wpm, wp);
                return SetupActionResult.Create(true, String.Format("Web part '{0} ({1})' has been deleted.", Title, Type));
            }

            // An existing match keeps its zone and title; title and zone are applied only to a
            // part created here.
            if (wp == null) {
				wp = CreateWebPart(ctx, wpm);
                String webpartTitle;
				if (Title != null) {
					webpartTitle = ctx.Eval(Title);
					// A Title that evaluates to null leaves whatever title the creation step gave,
					// such as the list title for list-based parts.
					if (webpartTitle != null) {
						wp.Title = webpartTitle;
					}
				}
                String zone = Zone;
				// Without a Zone, the zone ID depends on the page type: standard web part pages
				// get "Main" and every other page type gets "wpz".
				if (String.IsNullOrEmpty(zone)) {
                    SPFile file = ctx.GetSubobject<SPFile>();
					PageUtility.PageType pageType = PageUtility.GetPageType(file);
					if (pageType == PageUtility.PageType.StandardWebPartPage) {
                        ctx.Log.Debug(String.Format("Adding to main zone [{0}]", pageType));
						wpm.AddWebPart(wp, "Main", this.ZoneIndex);
					} else {
                        ctx.Log.Debug(String.Format("Adding to wpz zone [{0}]", pageType));
						wpm.AddWebPart(wp, "wpz", this.ZoneIndex);
					}
				} else {
					wpm.AddWebPart(wp, zone, this.ZoneIndex);
				}
			}
			// The value ConfigureWebPart returns is not used here. The action's result is what
			// RunForWebPart returns from the subactions, which is null when a subaction throws a
			// general exception.
			this.ConfigureWebPart(ctx, wpm, wp);
			return this.RunForWebPart(ctx, wp);
		}

        #endregion

        #region Private Methods

        /// <summary>
        /// Create web part
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="wpm"></param>
        /// <returns></returns>
		private WebPart CreateWebPart(SetupContext ctx, SPLimitedWebPartManager wpm) {
			WebPart wp = null;
			// List takes priority over Definition and Type. If the list URL does not resolve,
			// nothing else is tried and null is returned.
			if (this.List != null) {
				String listName = ctx.Eval(this.List);
				SPList list = SharePointUtility.TryGetListByUrl(ctx.Web, listName, true);
				if (list != null) {
					// use data view webpart?
					if (Type != null && Type.StartsWith(WebPartTypeNames.XsltListView, StringComparison.InvariantCultureIgnoreCase)) {
						// A Type starting with the XsltListView type name, ignoring case, builds
						// an XSLT view part that honors ViewName; otherwise SharePoint's own
						// CreateWebPartFromList chooses the part and ViewName is not read.
						wp = CreateXsltListViewWebpart(ctx, list);
					} else {
						wp = SPWebPartManager.CreateWebPartFromList(list);
					}
				}
			} else if (this.Definition != null) {
                String definition = ctx.Eval(this.Definition);
                wp = WebPartUtility.ImportWebpart(wpm, definition);
            } else if (this.Type != null) {
                // Type accepts whatever WebPartUtility recognizes, or the shorthands
                // "CONTENTEDITOR" and "SCRIPTEDITOR" in any case; every other name goes to
                // WebPartUtility.CreateWebpart.
                if (WebPartUtility.IsContentEditorWebpart(this.Type) || this.Type.Equals("CONTENTEDITOR", StringComparison.OrdinalIgnoreCase)) {
                    wp = new ContentEditorWebPart();
                } else if (WebPartUtility.IsScriptEditorWebpart(this.Type) || this.Type.Equals("SCRIPTEDITOR", StringComparison.OrdinalIgnoreCase)) {
                    wp = new ScriptEditorWebPart();
                } else {
				    wp = WebPartUtility.CreateWebpart(this.Type);
                }
			}
			return wp;
		}

        /// <summary>
        /// Configure web part
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="wpm"></param>
        /// <param name="webpart"></param>
        /// <returns></returns>
        protected virtual SetupActionResult ConfigureWebPart(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart webpart) {
            // Hook for subclasses, called on every run for found and newly created parts alike;
            // the default does nothing.
            return null;
		}

        #endregion

        #region Create Webpart
        /// <summary>
        /// Creates a <see cref="XsltListViewWebPart"/>.
        /// </summary>
        protected WebPart CreateXsltListViewWebpart(SetupContext ctx, SPList list) {
            if (list == null) {
                throw new ArgumentNullException("list");
            }

            XsltListViewWebPart part = new XsltListViewWebPart();
            part.ListId = list.ID;
            // Stays empty when ViewName is not set, and then ViewGuid is left unassigned.
            Guid viewId = Guid.Empty;
			if (this.ViewName != null) {
				String viewStr = ctx.Eval(this.ViewName);

				if (string.IsNullOrEmpty(viewStr)) {
					SPView view = list.DefaultView;
                    if (view == null) {
						throw new SetupException(String.Format("Failed to find default view."));
					}
					viewId = view.ID;
				} else if (viewStr.StartsWith("{")) {
					// The value must be a complete GUID string; otherwise the Guid constructor
					// throws FormatException rather than SetupException.
					viewId = new Guid(viewStr);
				} else if (viewStr.StartsWith("#")) {
					// Example: "#1" looks up the view whose base ID is "1".
					SPView view = SharePointUtility.GetViewByBaseId(list, viewStr.Substring(1), true);
					if (view == null) {
						throw new SetupException(String.Format("Failed to find view with baseId '{0}'", viewStr));
					}
					viewId = view.ID;
				} else {
					SPView view = SharePointUtility.GetView(list, viewStr);
					if (view == null) {
						throw new SetupException(String.Format("Failed to find view '{0}'", viewStr));
					}
					viewId = view.ID;
				}
				
			}

            if (viewId != Guid.Empty) {
                // The "B" format wraps the GUID in braces, and the result is then upper-cased.
                part.ViewGuid = viewId.ToString("B").ToUpper();
            }
			
			// The part takes its title, description, icon and title link from the list itself.
			part.Title = list.Title;
			part.Description = list.Description;
			part.CatalogIconImageUrl = list.ImageUrl;

			if (!String.IsNullOrEmpty(list.DefaultViewUrl)) {
				part.TitleUrl = list.DefaultViewUrl;
            }

            return part;
        }

        /// <summary>
        /// Create web part from a list
        /// </summary>
        /// <param name="ctx">SetupContext</param>
        /// <param name="list">SPList</param>
        /// <returns><see cref="WebPart"/></returns>
        private static WebPart CreateWebPartFromList(SetupContext ctx, SPList list) {
            return CreateWebPartFromList(ctx, list, false);
        }

        /// <summary>
        /// Create web part with list
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="list"></param>
        /// <param name="forCustomToolpane"></param>
        /// <returns></returns>
        private static WebPart CreateWebPartFromList(SetupContext ctx, SPList list, bool forCustomToolpane) {
            if (list == null) {
                throw new ArgumentNullException("list");
            }

            // ListName expects a string representation of the list guid
            String listNameGuid = list.ID.ToString("B").ToUpper(System.Globalization.CultureInfo.InvariantCulture);

            WebPart webpart;
            // UseDataView chooses between XsltListViewWebPart and ListViewWebPart; both are bound
            // through the braced, upper-case list GUID string.
            if (UseDataView(list, null, forCustomToolpane)) {
                XsltListViewWebPart part = new XsltListViewWebPart();
                part.ListName = listNameGuid;

                #region Check webpart from a sub-site.
                // When the list belongs to a different web than ctx.Web, WebId points the part at
                // the list's own web; a null ctx skips this check.
                if (ctx != null && list.ParentWeb.ID != ctx.Web.ID) {
                    part.WebId = list.ParentWeb.ID;
                }
                #endregion

                webpart = part;
            } else {
                ListViewWebPart part = new ListViewWebPart();
                part.ListName = listNameGuid;

                #region Check webpart from a sub-site.
                if (ctx != null && list.ParentWeb.ID != ctx.Web.ID) {
                    part.WebId = list.ParentWeb.ID;
                }
                #endregion

                webpart = part;
            }

            webpart.Title = list.Title;
            webpart.Description = list.Description;
            webpart.CatalogIconImageUrl = list.ImageUrl;

            if (!String.IsNullOrEmpty(list.DefaultViewUrl)) {
                webpart.TitleUrl = list.DefaultViewUrl;
            }

            return webpart;
        }

        /// <summary>
        /// Check the list need use DataView or not
        /// </summary>
        /// <param name="list">SPList</param>
        /// <param name="view">SPView</param>
        /// <param name="forCustomToolpane">for toolpane</param>
        /// <returns><c>True</c>/<c>False</c></returns>
        private static bool UseDataView(SPList list, SPView view, bool forCustomToolpane) {
            // Starts as true, so lists with an external data source always get a data view.
            // Otherwise the result is false for a template ID from 200 to 299, for any of the
            // listed catalog and system templates, or for Events when forCustomToolpane is set.
            // Any other list gets false only when the view (the default view if none is passed)
            // has neither Xsl nor XslLink. Example: template 250 gives false.
            bool useDataView = true;

            if (useDataView && list != null && !list.HasExternalDataSource) {
                int baseTemplate = (int)list.BaseTemplate;

                if ((baseTemplate >= 200 && baseTemplate < 300) ||
                    baseTemplate == (int)SPListTemplateType.DataSources ||
                    baseTemplate == (int)SPListTemplateType.UserInformation ||
                    baseTemplate == (int)SPListTemplateType.ListTemplateCatalog ||
                    baseTemplate == (int)SPListTemplateType.MasterPageCatalog ||
                    baseTemplate == (int)SPListTemplateType.NoCodeWorkflows ||
                    baseTemplate == (int)SPListTemplateType.WorkflowProcess ||
                    baseTemplate == (int)SPListTemplateType.CustomGrid ||
                    baseTemplate == (int)SPListTemplateType.SolutionCatalog ||
                    (SPListTemplateType.Events == (SPListTemplateType)baseTemplate && forCustomToolpane))
                {
                    useDataView = false;
                }
                else {
                    if (view == null) {
                        view = list.DefaultView;
                    }

                    if (view != null && String.IsNullOrEmpty(view.Xsl) && String.IsNullOrEmpty(view.XslLink)) {
                        useDataView = false;
                    }
                }
            }

            return useDataView;
        }
        #endregion
    }
}
