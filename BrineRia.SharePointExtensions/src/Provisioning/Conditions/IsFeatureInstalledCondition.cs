/*
 * Two setup conditions look at feature definitions. IsInstalledFeatureCondition resolves Feature,
 * a GUID string or a name, to a feature ID and looks it up among the definitions that
 * FeatureUtilityEx returns for DefinitionScope. It matches when a definition is found and, if
 * Scope is set, the definition has that scope. IsFeatureScopeCondition takes the activated
 * SPFeature from the context and matches on its definition in the same way. Lookup errors are
 * logged as warnings and treated as no match.
 */
using System;
using System.ComponentModel;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("IsFeatureAvailable")]
    public sealed class IsInstalledFeatureCondition : BaseCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsInstalledFeatureCondition));

        private string feature;
        private Guid featureId;
        /// <summary>
        /// The cast of -1 stands for "any scope", so only the presence of a definition is tested
        /// until Scope is set.
        /// </summary>
        private SPFeatureScope scope = (SPFeatureScope) (-1);
        /// <summary>
        /// Definitions are looked up at farm level unless DefinitionScope says otherwise.
        /// </summary>
        private SPFeatureDefinitionScope definitionScope = SPFeatureDefinitionScope.Farm;

        public IsInstalledFeatureCondition()
            : base("IsFeatureAvailable")
        {
        }

        [Browsable(true)]
        public string Feature
        {
            get { return feature; }
            // The setter caches a parsed GUID when the text is one, so that Check can skip the
            // name lookup.
            set 
            { 
                feature = value;

                if (StringUtility.IsGuid(feature, false))
                {
                    featureId = new Guid(feature);
                }
            }
        }

        [Browsable(true)]
        public SPFeatureScope Scope
        {
            get { return scope; }
            set { scope = value; }
        }

        [Browsable(true)]
        public SPFeatureDefinitionScope DefinitionScope
        {
            get { return definitionScope; }
            set { definitionScope = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            // A missing Feature throws before the try block, so it is not absorbed like the lookup
            // errors below.
            if (string.IsNullOrEmpty(this.Feature))
            {
                throw new SetupException("Missing feature ID for compare");
            }

            bool check = false;

            try
            {
                Guid fid = this.featureId;

                if (fid == Guid.Empty)
                {
                    if (!FeatureUtility.TryGetFeatureId(this.Feature, ref fid))
                    {
                        return false;
                    }
                }

                SPFeatureDefinitionCollection definitions = FeatureUtilityEx.GetFeatureDefinitionsInScope(ctx, this.DefinitionScope);
                // A null definition means the feature wasn't found among those definitions. With
                // Scope set to Web, a definition scoped to Site also fails.
                SPFeatureDefinition definition = definitions[fid];
                
                if (this.Scope != (SPFeatureScope) (-1))
                {
                    if (definition != null)
                    {
                        check = definition.Scope == this.Scope;
                    }
                    else
                    {
                        check = false;
                    }
                }
                else
                {
                    check = (definition != null);
                }
            }
            catch (Exception ex)
            {
                ctx.Log.Warn(string.Format("Failed to check feature installation {0}", this.Feature), ex);
            }

            return check;
        }
    }

    [SetupCondition("IsFeatureScope")]
    public sealed class IsFeatureScopeCondition : BaseCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsFeatureScopeCondition));

        private SPFeatureScope scope = (SPFeatureScope) (-1);

        public IsFeatureScopeCondition()
            : base("IsFeatureScope")
        {
        }

        [Browsable(true)]
        public SPFeatureScope Scope
        {
            get { return scope; }
            set { scope = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            // Only an SPFeature in the context can be checked; without one the condition is false.
            SPFeature feature = ctx.GetSubobject<SPFeature>();
            if (feature == null)
            {
                return false;
            }

            bool match = false;

            try
            {
                SPFeatureDefinition definition = feature.Definition;

                if (this.Scope != (SPFeatureScope) (-1))
                {
                    if (definition != null)
                    {
                        match = definition.Scope == this.Scope;
                    }
                    else
                    {
                        match = false;
                    }
                }
                else
                {
                    match = (definition != null);
                }
            }
            catch (Exception ex)
            {
                ctx.Log.Warn(string.Format("Failed to check feature scope {0}", feature.DefinitionId), ex);
            }
            return match;
        }
    }
}
