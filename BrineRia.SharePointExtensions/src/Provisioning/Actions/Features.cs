/*
 * Provisioning actions that activate, deactivate and upgrade SharePoint features and edit feature
 * properties. The Features, SiteFeatures and WebFeatures composites only run their children.
 * SiteFeatures and WebFeatures do so in a child context carrying a fixed feature scope, which the
 * activate action reads before falling back to the definition's own scope. The single-feature
 * actions share FeatureSetupAction's Id, Name, Force, Mandatory and DefinitionScope settings and
 * locate their definition through GetFeature, which prefers the Id. In the activate, deactivate
 * and upgrade actions, failures become warnings unless Mandatory makes them errors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("Features")]
    public sealed class FeaturesSetupAction : CompositeSetupAction
    {
        #region Public Methods

        public FeaturesSetupAction()
            : base("Features")
        {

        }

        /// <summary>
        /// Runs children in the unchanged context, so each Feature child must take its scope from
        /// an outer context or from its resolved definition.
        /// </summary>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            return ExecuteSubactions(ctx);
        }

        #endregion Public Methods
    }

    [SetupAction("SiteFeatures")]
    public sealed class SiteFeaturesSetupAction : CompositeSetupAction
    {
        #region Public Methods

        public SiteFeaturesSetupAction()
            : base("SiteFeatures")
        {

        }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            // The new context carries Site scope, which a Feature child reads through
            // GetSubobject<SPFeatureScope>. This lets an Id-only Feature child activate in the
            // site collection.
            return ExecuteSubactions(new SetupContext(ctx, (SPWeb)null, SPFeatureScope.Site));
        }

        #endregion Public Methods
    }

    [SetupAction("WebFeatures")]
    public sealed class WebFeaturesSetupAction : CompositeSetupAction
    {
        #region Public Methods

        public WebFeaturesSetupAction()
            : base("WebFeatures")
        {

        }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            // Like SiteFeatures but with Web scope, so Id-only Feature children activate in the
            // current web's feature collection.
            return ExecuteSubactions(new SetupContext(ctx, (SPWeb)null, SPFeatureScope.Web));
        }

        #endregion Public Methods
    }

    public abstract class FeatureSetupAction : SetupAction
    {
        #region Protected Constructors

        protected FeatureSetupAction(string name)
            : base(name)
        {
        }
        #endregion Protected Constructors

        #region Public Properties

        [Browsable(true)]
        public Guid Id { get; set; }

        [Browsable(true)]
        public string Name { get; set; }

        /// <summary>
        /// Passed to SharePoint when adding, removing or upgrading. In the activate action it also
        /// bypasses the already-active check.
        /// </summary>
        public bool Force { get; set; }

        /// <summary>
        /// Turns a failed activate, deactivate or upgrade from a warning result into an error
        /// result.
        /// </summary>
        public bool Mandatory { get; set; }

        /// <summary>
        /// Passed to FeatureUtilityEx for definition lookups. The activate action also parses it
        /// into the SPFeatureDefinitionScope used for Add, with Farm as the default.
        /// </summary>
        [Browsable(true)]
        public string DefinitionScope { get; set; }

        #endregion Public Properties

        #region Protected Methods

        /// <summary>
        /// Looks up the definition by Id when one is set, otherwise by Name, and returns null when
        /// neither is given. A failed Id lookup is logged as a warning and yields null. The Name
        /// path has no catch here, so its exceptions reach the caller.
        /// </summary>
        protected SPFeatureDefinition GetFeature(SetupContext ctx)
        {
            SPFarm farm = SPFarm.Local;
            SPFeatureDefinition feature = null;
            if (Id != Guid.Empty)
            {
                try
                {
                    Guid id = Id;
                    feature = FeatureUtilityEx.GetFeatureDefinitionInScope(ctx, this.DefinitionScope, id);
                }
                catch (Exception ex)
                {
                    ctx.Log.Warn(string.Format("Could not find feature {0}", Id), ex);
                }
            }
            else if (!string.IsNullOrEmpty(Name))
            {
                feature = FeatureUtilityEx.GetFeatureDefinitionByName(ctx, this.DefinitionScope, Name);
            }
            return feature;
        }

        #endregion Protected Methods
    }

    [SetupAction("Feature")]
    public sealed class ActivateFeatureSetupAction : FeatureSetupAction
    {
        #region Public Constructors

        public ActivateFeatureSetupAction()
            : base("Feature")
        {
        }

        #endregion Public Constructors

        #region Public Properties

        [Obfuscation(Exclude = true)]
        [Browsable(true)]
        public bool Upgrade { get; set; }

        #endregion Public Properties

        #region Protected Methods

        /// <summary>
        /// Determines the scope and feature id, then either reports an existing activation,
        /// optionally upgrading it, or adds the feature. When Id is set the definition is not
        /// looked up, so the scope must come from the context. For example, an Id-only Feature
        /// placed directly under Features keeps ScopeInvalid and ends in the 'Wrong feature scope'
        /// exception. The same entry under WebFeatures activates in ctx.Web.Features.
        /// </summary>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SetupActionResult res = null;
            SPFeatureScope scope = ctx.GetSubobject<SPFeatureScope>(SPFeatureScope.ScopeInvalid);
            string featureName = Name ?? Id.ToString();
            Guid featureId = Id;
            SPFeatureCollection featureCollection = null;
            // Name-based entries resolve the definition to get its id and display name. When the
            // definition cannot be found, the method returns null instead of a result object.
            if (Id == Guid.Empty)
            {
                SPFeatureDefinition def = GetFeature(ctx);
                if (def == null)
                {
                    return res;
                }
                // A scope supplied by a SiteFeatures or WebFeatures parent takes priority over the
                // definition's scope.
                if (scope == SPFeatureScope.ScopeInvalid)
                {
                    scope = def.Scope;
                }
                featureId = def.Id;
                featureName = def.DisplayName;
            }

            if (scope == SPFeatureScope.Site)
            {
                featureCollection = ctx.Site.Features;
            }
            else if (scope == SPFeatureScope.Web)
            {
                featureCollection = ctx.Web.Features;
            }
            else if (scope == SPFeatureScope.WebApplication)
            {
                // WebApplication scope goes through the site collection's web application; Farm
                // scope uses the content service's feature collection.
                featureCollection = ctx.Site.WebApplication.Features;
            }
            else if (scope == SPFeatureScope.Farm)
            {
                featureCollection = SPWebService.ContentService.Features;
            }
            else
            {
                throw new SetupException("Wrong feature scope");
            }

            var cur = featureCollection[featureId];
            // An existing activation is left alone unless Force is set. With Force, the feature
            // goes through Add again with force passed on.
            if (cur != null && !Force)
            {
                if (this.Upgrade && cur.Definition != null)
                {
                    if (cur.Version < cur.Definition.Version)
                    {
                        IEnumerable<Exception> excps = cur.Upgrade(false);
                        int cnt = 0;
                        StringBuilder sb = new StringBuilder();
                        if (excps != null)
                        {
                            foreach (Exception e in excps)
                            {
                                cnt++;
                                sb.Append(e.Message);
                                sb.Append("; ");
                            }
                        }
                        if (cnt > 0)
                        {
                            res = SetupActionResult.Create(SetupResultLevel.Warn, "Feature {0} update to latest version failed with {1} errors. {2}", featureName, cnt, sb.ToString());
                        }
                        else
                        {
                            res = SetupActionResult.Create(SetupResultLevel.Info, "Feature {0} update to latest version", featureName);
                        }
                    }
                    else
                    {
                        res = SetupActionResult.Create(SetupResultLevel.Info, "Feature {0} already activate with the latest version", featureName);
                    }
                }
                else
                {
                    res = SetupActionResult.Create(SetupResultLevel.Info, "Feature {0} already activate", featureName);
                }
            }
            else
            {
                SPFeatureDefinitionScope defScope = FeatureUtilityEx.ParseFeatureDefinitionScope(DefinitionScope, SPFeatureDefinitionScope.Farm);
                try
                {
                    cur = featureCollection.Add(featureId, Force, defScope);
                    res = SetupActionResult.Create(true, "Activated feature '{0}' in scope {1}", featureId, defScope);
                }
                catch (Exception ex)
                {
                    // Activation exceptions are logged and turned into a result, so the action
                    // does not throw for them.
                    ctx.Log.Warn(string.Format("Failed to activate feature '{0}'", featureId), ex);
                    res = SetupActionResult.Create(this.Mandatory ? SetupResultLevel.Error : SetupResultLevel.Warn, "Failed to activate feature '{0}'. {1}", featureName, ex.Message);
                }
            }
            return res;
        }

        #endregion Protected Methods
    }

    [SetupAction("Feature-Disabled")]
    public sealed class DeactivateFeatureSetupAction : FeatureSetupAction
    {
        #region Public Constructors

        public DeactivateFeatureSetupAction()
            : base("Feature-Disabled")
        {
        }

        #endregion Public Constructors

        #region Protected Methods

        /// <summary>
        /// Deactivates only Site or Web scoped features, taking the scope from the definition
        /// rather than the context. A missing definition gives a no-change result naming the
        /// feature, and a feature already absent from the collection gives Info. On failure the
        /// exception is logged only when Mandatory is set, and the result carries a level but no
        /// message.
        /// </summary>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SetupActionResult res = null;
            SPFeatureDefinition def = GetFeature(ctx);
            if (def == null)
            {
                return SetupActionResult.Create(false, "Feature {0} not found", Name ?? Id.ToString());
            }
            SPFeatureCollection featureCollection = null;
            if (def.Scope == SPFeatureScope.Site)
            {
                featureCollection = ctx.Site.Features;
            }
            else if (def.Scope == SPFeatureScope.Web)
            {
                featureCollection = ctx.Web.Features;
            }
            else
            {
                throw new SetupException("Wrong feature scope");
            }

            if (featureCollection[def.Id] == null)
            {
                res = SetupActionResult.Create(SetupResultLevel.Info, "Feature {0} already deactivate", def.Name);
            }
            else
            {
                try
                {
                    featureCollection.Remove(def.Id, Force);
                    res = SetupActionResult.Create(true, "Deactivated feature '{0}'", def.Name);
                }
                catch (Exception ex)
                {
                    if (this.Mandatory)
                    {
                        ctx.Log.Error("Failed to deactivate feature", ex);
                    }
                    res = SetupActionResult.Create(this.Mandatory ? SetupResultLevel.Error : SetupResultLevel.Warn);
                }
            }
            return res;
        }

        #endregion Protected Methods
    }

    [SetupAction("Feature-Upgrade")]
    public sealed class UpgradeFeatureSetupAction : FeatureSetupAction
    {
        #region Public Constructors

        public UpgradeFeatureSetupAction()
            : base("Feature-Upgrade")
        {

        }

        #endregion Public Constructors

        #region Protected Methods

        /// <summary>
        /// Upgrades an activated Site or Web feature whose installed version is lower than its
        /// definition's, passing Force to Upgrade. A feature that is not active gives Info. One
        /// that is already current leaves res null, so null is returned. Exceptions thrown by the
        /// upgrade call are caught like deactivation failures, while exceptions returned by Upgrade
        /// are counted into a Warn result.
        /// </summary>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SetupActionResult res = null;
            SPFeatureDefinition def = GetFeature(ctx);
            if (def == null)
            {
                return SetupActionResult.Create(false, "Feature {0} not found", Name ?? Id.ToString());
            }
            SPFeatureCollection featureCollection = null;
            if (def.Scope == SPFeatureScope.Site)
            {
                featureCollection = ctx.Site.Features;
            }
            else if (def.Scope == SPFeatureScope.Web)
            {
                featureCollection = ctx.Web.Features;
            }
            else
            {
                throw new SetupException("Wrong feature scope");
            }

            SPFeature cur = featureCollection[def.Id];
            if (cur == null)
            {
                res = SetupActionResult.Create(SetupResultLevel.Info, "Feature {0} not activated, skipping", def.Name);
            }
            else
            {
                try
                {
                    if (cur.Version < cur.Definition.Version)
                    {
                        bool force = this.Force;
                        IEnumerable<Exception> excps = cur.Upgrade(force);
                        int cnt = 0;
                        StringBuilder sb = new StringBuilder();
                        if (excps != null)
                        {
                            foreach (Exception e in excps)
                            {
                                cnt++;
                                sb.Append(e.Message);
                                sb.Append("; ");
                            }
                        }
                        if (cnt > 0)
                        {
                            res = SetupActionResult.Create(SetupResultLevel.Warn, "Feature {0} update to latest version failed with {1} errors. {2}", def.DisplayName, cnt, sb.ToString());
                        }
                        else
                        {
                            res = SetupActionResult.Create(SetupResultLevel.Info, "Feature {0} update to latest version", def.DisplayName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (this.Mandatory)
                    {
                        ctx.Log.Error("Failed to upgrade feature", ex);
                    }
                    res = SetupActionResult.Create(this.Mandatory ? SetupResultLevel.Error : SetupResultLevel.Warn);
                }
            }
            return res;
        }

        #endregion Protected Methods
    }

    [SetupAction("FeatureProperties")]
    public sealed class FeaturePropertiesSetupAction : FeatureSetupAction, IDynamicProperties
    {
        static readonly ILog s_log = LogFactory.GetLogger(typeof(FeaturePropertiesSetupAction));
        /// <summary>
        /// Filled only through IDynamicProperties.SetValue; a null value marks the key for removal.
        /// </summary>
        private Dictionary<string, object> properties = new Dictionary<string, object>();

        public FeaturePropertiesSetupAction()
            : base("FeatureProperties")
        {

        }

        /// <summary>
        /// Applies the collected values to the activated feature found in the definition's scope.
        /// It counts each add, change and removal and calls Update once at the end, only when the
        /// count is above zero. Example: collected {A: 'x', B: null} against a stored A='x' leaves
        /// A alone and removes B. The count is 1, so Update runs and the result reports a change. A
        /// null-valued key counts as a removal even if it was not stored.
        /// </summary>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPFeatureDefinition def = this.GetFeature(ctx);
            if (def == null)
            {
                return SetupActionResult.Create(false, "Feature {0} not found", Name ?? Id.ToString());
            }
            Guid id = def.Id;
            ctx.Log.Debug(string.Format("set feature properties {0}", id));
            bool force = this.Force;
            SPFeature fea = FeatureUtilityEx.GetFeatureInScope(ctx, def.Scope, id);
            if (fea == null)
            {
                return SetupActionResult.Create(false, string.Format("Feature not found in scope"));
            }
            int cnt = 0;
            var fprops = fea.Properties;
            if (properties != null)
            {
                foreach (var p in properties)
                {
                    string key = p.Key;
                    if (p.Value != null)
                    {
                        // Values are evaluated through the context as strings before the
                        // comparison, so unchanged text does not count as a change.
                        var val = CommonUtility.GetValue<string>(ctx, p.Value);
                        var featureProperty = fprops[key];
                        if (featureProperty != null)
                        {
                            if (featureProperty.Value != val)
                            {
                                featureProperty.Value = val;
                                ctx.Log.Debug(string.Format("Update feature property {0}={1}", key, val));
                                cnt++;
                            }
                        }
                        else
                        {
                            featureProperty = new SPFeatureProperty(key, val);
                            fprops.Add(featureProperty);
                            ctx.Log.Debug(string.Format("Added feature property {0}={1}", key, val));
                            cnt++;
                        }
                    }
                    else
                    {
                        fprops.Remove(key);
                        cnt++;
                    }
                }
            }

            if (cnt > 0)
            {
                fprops.Update();
                ctx.Log.Info(string.Format("Changed {1} feature properties in feature {0}", id, cnt));
            }
            return SetupActionResult.Create(cnt > 0, string.Format("Changed {1} properties in feature {0}", id, cnt));
        }

        void IDynamicProperties.SetValue(string key, object val)
        {
            // A repeated key overwrites the earlier value, so the last one set wins.
            properties[key] = val;
        }
    }

    [SetupAction("FeatureProperties-RemoveAll")]
    public sealed class FeaturePropertiesRemoveSetupAction : FeatureSetupAction
    {
        static readonly ILog s_log = LogFactory.GetLogger(typeof(FeaturePropertiesRemoveSetupAction));

        public FeaturePropertiesRemoveSetupAction()
            : base("FeatureProperties-RemoveAll")
        {

        }

        /// <summary>
        /// Removes every property of the activated feature found in the definition's scope.
        /// </summary>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPFeatureDefinition def = this.GetFeature(ctx);
            if (def == null)
            {
                return SetupActionResult.Create(false, "Feature {0} not found", Name ?? Id.ToString());
            }
            Guid id = def.Id;
            ctx.Log.Debug(string.Format("set feature properties ", id));
            bool force = this.Force;
            SPFeature fea = FeatureUtilityEx.GetFeatureInScope(ctx, def.Scope, id);
            if (fea == null)
            {
                return SetupActionResult.Create(false, string.Format("Feature not found in scope"));
            }
            int cnt = 0;
            var fprops = fea.Properties;
            // Names are collected into a list first, so the loop removes from fprops without
            // enumerating it. The count equals the number of names; with none, there is no Update
            // and the result reports no change.
            IList<string> names = FeatureUtilityEx.GetFeaturePropertyNames(fea);
            foreach (var ke in names)
            {
                fprops.Remove(ke);
                cnt++;
            }
            ctx.Log.Info(string.Format("Removed all feature properties"));

            if (cnt > 0)
            {
                fprops.Update();
                ctx.Log.Info(string.Format("Changed {1} feature properties in feature {0}", id, cnt));
            }
            return SetupActionResult.Create(cnt > 0, string.Format("Changed {1} properties in feature {0}", id, cnt));
        }
    }
}
