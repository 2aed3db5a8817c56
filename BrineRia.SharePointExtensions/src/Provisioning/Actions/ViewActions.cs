/*
 * Setup actions that configure SharePoint list views. The "Views" action and the actions derived
 * from CoreViewSetupAction work from the list or view taken from the context. The subclasses
 * differ only by setting ViewType or by overriding TryGetView, CreateView or PatchViewSettings.
 * The single-purpose actions (View-Info, View-Default, View-Fields, View-Field, View-JSLink) each
 * fetch the current SPView with ctx.GetSubobject and change one aspect of it. Each compares the
 * wanted value with the current one first, so an unchanged view is reported as NoChange or Ignored
 * rather than Success.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
    [SetupAction("Views")]
    public sealed class ViewsSetupAction : CompositeSetupAction {
        public ViewsSetupAction() : base() { }

        /// <summary>
        /// Passes the context on unchanged, so the subactions see the same list that is logged
        /// here.
        /// </summary>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx) {
            var list = ctx.GetSubobject<SPList>();
            ctx.Log.Debug(string.Format("Setup views of list {0}", list.Title));
            return this.ExecuteSubactions(ctx);
        }
    }

    [SetupAction("View")]
    public sealed class GeneralViewSetupAction : CoreViewSetupAction {
        public GeneralViewSetupAction() :   base("View") { }
    }

    [SetupAction("GanttView")]
    public sealed class GanttViewSetupAction : CoreViewSetupAction {
        public GanttViewSetupAction() :   base("GanttView") {
            // Apart from its setup name, only this ViewType value sets this action apart from the
            // generic View action.
            ViewType = "Gantt";
        }
    }

    [SetupAction("DatasheetView")]
    public sealed class DatasheetViewSetupAction : CoreViewSetupAction {
        public DatasheetViewSetupAction() : base("DatasheetView") {
            ViewType = "Grid";
        }
        /// <summary>
        /// Finds the view's page through its server-relative URL and uses the shared-scope web part
        /// manager. When the page holds anything other than exactly one web part, null is returned
        /// and nothing changes.
        /// </summary>
        protected override SetupActionResult PatchViewSettings(SetupContext ctx, SPView view) {
            SetupActionResult result = null;
            var web = view.ParentList.ParentWeb;
            var file = web.GetFile(view.ServerRelativeUrl);
            var limitWebPartManager = file.GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared);
            var webParts = limitWebPartManager.WebParts;
            if (webParts == null || webParts.Count != 1)
                return null;
            var webPart = limitWebPartManager.WebParts[0];
            if (webPart is DataFormWebPart) {
                var dataFormWebPart = (DataFormWebPart)webPart;
                const SPViewFlags DefaultViewFlags = (SPViewFlags)0x805;
                // Checks that every bit of the constant is set. If any is missing, the whole
                // ViewFlags value is replaced by the constant, which also clears any bits outside
                // it, and the change is saved through the web part manager.
                if ((dataFormWebPart.ViewFlags & DefaultViewFlags) != DefaultViewFlags) {
                    dataFormWebPart.ViewFlags = DefaultViewFlags;
                    limitWebPartManager.SaveChanges(dataFormWebPart);
                    return SetupActionResult.Create(true, "Update ViewFlags in webpart");
                }
            }
            // Reached when the single web part is not a DataFormWebPart or already has every bit
            // of the flags; both cases return null.
            return result;
        }
    }

    [SetupAction("DefaultView")]
    public sealed class DefaultViewSetupAction: CoreViewSetupAction {
        public DefaultViewSetupAction() : base("DefaultView") { }

        /// <summary>
        /// Always takes the list's current default view instead of looking one up.
        /// </summary>
        protected override SPView TryGetView(SetupContext ctx, SPList list) {
            return list.DefaultView;
        }

        protected override SPView CreateView(SetupContext ctx, SPList list) {
            return null;
        }
    }

    [SetupAction("ExistingView")]
    public sealed class ExistingViewSetupAction : CoreViewSetupAction { 
        public ExistingViewSetupAction() : base("ExistingView") { }

        /// <summary>
        /// Like DefaultView, this returns null from CreateView. Unlike DefaultView, it keeps the
        /// inherited TryGetView lookup.
        /// </summary>
        protected override SPView CreateView(SetupContext ctx, SPList list) {
            return null;
        }
    }
    
    /// <summary>
    /// Registered under two setup names, "View-Info" and "ViewInfo", which both map to this class.
    /// </summary>
    [SetupAction("View-Info")]
    [SetupAction("ViewInfo")]
    public sealed class ViewInfoSetupAction : SetupAction {
        public ViewInfoSetupAction() : base("View-Info") {
        }

        /// <summary>
        /// Gets or sets the cultures.
        /// </summary>
        /// <value>
        /// The cultures.
        /// </value>
        public string Cultures { get; set; }

        /// <summary>
        /// Gets or sets the title property.
        /// </summary>
        /// <value>
        /// The title property.
        /// </value>
        public SetupProperty Title { get; set; }

        /// <summary>
        /// Gets or sets the description property.
        /// </summary>
        /// <value>
        /// The description property.
        /// </value>
        public SetupProperty Description { get; set; }

        /// <summary>
        /// With no view in the context, the action is Ignored. When UseWebCulture accepts Cultures,
        /// the evaluated Title is compared and set directly while the web's culture is active.
        /// Otherwise the title is written as a user resource for each culture from
        /// GetLanguagesOrSupported, and UpdateUserResource reports whether any changed. view.Update
        /// runs once, and only when something changed.
        /// </summary>
        protected override SetupActionResult Execute(SetupContext ctx) {
            var view = ctx.GetSubobject<SPView>();
            if (view == null) {
                return SetupActionResult.Ignored;
            }
            var updateRequired = false;

            if (CultureUtilityEx.UseWebCulture(Cultures)) {
                CultureUtilityEx.RunWithWebCulture(ctx, delegate {
                    // A null Title property leaves the view title untouched rather than clearing
                    // it.
                    if (Title != null) {
                        var title = ctx.Eval(Title);
                        if (view.Title != title) {
                            view.Title = title;
                            updateRequired = true;
                        }
                    }
                });
            } else {
                var cultures = CultureUtilityEx.GetLanguagesOrSupported(ctx.Web, Cultures, true);
                if (Title != null) {
                    updateRequired |= CultureUtilityEx.UpdateUserResource(ctx, Title, view.TitleResource, cultures);
                }
            }
            if (updateRequired) {
                view.Update();
            }
            return SetupActionResult.Create(updateRequired);
        }
    }

    [SetupAction("View-Default")]
    public sealed class ViewDefaultSetupAction: SetupAction {
        public ViewDefaultSetupAction() { }

        public bool ForContentType {
            get;
            set;
        }

        /// <summary>
        /// ForContentType chooses which flag is set: false makes the view the list's default view,
        /// and true makes it the default for its content type. Only a flag that is still false gets
        /// set, so a view already marked yields NoChange. Flags are only turned on here, never off.
        /// </summary>
        protected override SetupActionResult Execute(SetupContext ctx) {
            var view = ctx.GetSubobject<SPView>();
            var updateRequired = false;

            if (!this.ForContentType) {
                if (!view.DefaultView) {
                    view.DefaultView = true;
                    updateRequired = true;
                }
            } else {
                if (!view.DefaultViewForContentType) {
                    view.DefaultViewForContentType = true;
                    updateRequired = true;
                }
            }
            return SetupActionResult.Create(updateRequired);
        }

    }

    [SetupAction("View-Fields")]
    public sealed class ViewFieldsSetupAction : SetupAction {
        public ViewFieldsSetupAction() {}

        /// <summary>
        /// Get or sets the list of view fields. 
        /// </summary>
        [Browsable(true)]
        public SetupProperty ViewFields {
            get;
            set;
        }

        /// <summary>
        /// Performs the operation.
        /// </summary>
        /// <param name="ctx">The CTX.</param>
        /// <returns></returns>
        protected override SetupActionResult Execute(SetupContext ctx) {
            var view = ctx.GetSubobject<SPView>();
            var modified = false;
            // When ViewFields is unset, GetViewFields returns null and the view is left alone.
            // Otherwise the view's fields are compared with the wanted list. If they differ, all
            // are deleted and re-added in the given order, so the wanted list replaces the old one
            // entirely.
            var viewFields = GetViewFields(ctx);
            if (viewFields != null) {
                var fields = view.ViewFields;
                if (!ViewUtilityEx.CompareViewFields(fields, viewFields)) {
                    if (ctx.Log.IsDebugEnabled) {
                        ctx.Log.Debug("View Fields are different");
                    }
                    fields.DeleteAll();
                    for (var i = 0; i < viewFields.Count; i++) {
                        fields.Add(viewFields[i]);
                    }
                    modified = true;
                }
            }
            return SetupActionResult.Create(modified); ;
        }

        /// <summary>
        /// Drops null and empty entries: a collection of "Title", "" and "Author" yields "Title"
        /// and "Author". A set property that evaluates to nothing gives an empty collection, not
        /// null. So when the comparison reports a difference, the view ends up with no fields.
        /// </summary>
        private StringCollection GetViewFields(SetupContext ctx) {
            if (this.ViewFields == null) {
                return null;
            }
            var rawValues = SetupProperty.GetValueAsStringCollection(this.ViewFields, ctx);
            var values = new StringCollection();
            if (rawValues != null) {
                foreach (var value in rawValues) {
                    if (!string.IsNullOrEmpty(value)) {
                        values.Add(value);
                    }
                }
            }
            return values;
        }
    }

    [SetupAction("View-Field")]
    public sealed class ViewFieldSetupAction : SetupAction {
        private string position;
        private bool ignoreExplicit;
        private bool ignoreExplicitPosition;
        private bool setExplicit;

        public ViewFieldSetupAction() {}

        /// <summary>
        /// Get or sets the field id. 
        /// </summary>
        [Browsable(true)]
        public SetupProperty Id {
            get;
            set;
        }
        /// <summary>
        /// Get or sets the name of the field. 
        /// </summary>
        [Browsable(true)]
        public SetupProperty Name {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the position. Positions are specified as "Position Before" or "Position After".
        /// For example: Position="Before:ContentType".
        /// </summary>
        [Browsable(true)]
        public string Position {
            get { return position; }
            set { position = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [ignore explicit]. Ignore explicit means that the field will be added
        /// with the normal SharePoint API. A field added to a view in such a way will be removed from the view the next time
        /// the view will be updated. It is also not possible to update the order in the view.
        /// </summary>
        [Browsable(true)]
        public bool IgnoreExplicit {
            get { return ignoreExplicit; }
            set { ignoreExplicit = value; }
        }

        /// <summary>
        /// Passed to MoveFieldTo when the field is placed at Position. It is used only when
        /// Explicit is false.
        /// </summary>
        [Browsable(true)]
        public bool PositionIgnoreExplicit {
            get { return ignoreExplicitPosition; }
            set { ignoreExplicitPosition = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether explicit flag should be set for view field.
        /// </summary>
        [Browsable(true)]
        public bool Explicit {
            get { return setExplicit; }
            set { setExplicit = value; }
        }

        /// <summary>
        /// Performs the operation.
        /// </summary>
        /// <param name="ctx">The CTX.</param>
        /// <returns></returns>
        protected override SetupActionResult Execute(SetupContext ctx) {
            // With an Id, the field is looked up in the parent list's fields to get its internal
            // name. Any failure there, such as an unparsable Guid or an unknown field, logs a
            // warning and returns an Error result. A Name, when also set, overrides the name found
            // through Id.
            var view = ctx.GetSubobject<SPView>();
            string name = null;
            var updateRequired = false; ;
            if (this.Id != null) {
                Guid id = Guid.Empty;
                try {
                    id = SetupProperty.GetValue<Guid>(this.Id, ctx);
                    var field = view.ParentList.Fields[id];
                    name = field.InternalName;
                } catch (Exception ex) {
                    ctx.Log.Warn(string.Format("field with id {0} not valid", id), ex);
                    return SetupActionResult.CreateError("Invalid field");
                }
            }
            if (this.Name != null) {
                name = SetupProperty.GetValue<string>(this.Name, ctx);
            }
            ctx.Log.Info(string.Format("add field {1} to view {0} (position: {2})", view.ID, name, this.Position));
            var fields = view.ViewFields;
            // A field already in the view is Ignored, so neither Position nor Explicit is applied
            // to it.
            if (view.ViewFields.Exists(name)) {
                return SetupActionResult.Ignored;
            }
            // Without Explicit, the field is added through the ordinary ViewFields collection and
            // moved to Position if one is given, with PositionIgnoreExplicit passed through. With
            // Explicit, the field goes through AddFieldAsExplicit and Position is not used.
            if (!this.Explicit) {
                fields.Add(name);
                if (!string.IsNullOrEmpty(this.Position)) {
                    ViewUtilityEx.MoveFieldTo(fields, name, this.Position, this.PositionIgnoreExplicit);
                }
                updateRequired = true;
            } else {
                ViewUtilityEx.AddFieldAsExplicit(view, name);
                updateRequired = true;
            }
            return SetupActionResult.Create(updateRequired);
        }
    }


    [SetupAction("View-JSLink")]
    public sealed class ViewJsLinkSetupAction : SetupAction {
        public ViewJsLinkSetupAction() {}

        /// <summary>
        /// Get or sets the url. 
        /// </summary>
        public SetupProperty Url {
            get;
            set;
        }

        /// <summary>
        /// Performs the operation.
        /// </summary>
        /// <param name="ctx">The CTX.</param>
        /// <returns></returns>
        protected override SetupActionResult Execute(SetupContext ctx) {
            // An unset Url evaluates to null, so the view's JSLink is cleared when it had a value.
            // The result reports a change only when the value differs.
            var view = ctx.GetSubobject<SPView>();
            string url = null;
            var modified = false;
            if (this.Url != null) {
                url = SetupProperty.GetValue<string>(this.Url, ctx);
            }
            modified = (view.JSLink != url);
            if (modified) {
                view.JSLink = url;
            }
            return SetupActionResult.Create(modified);
        }
    }

}
