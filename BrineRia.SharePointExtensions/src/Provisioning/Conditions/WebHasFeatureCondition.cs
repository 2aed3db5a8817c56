/*
 * Registers the IsFeatureDefinitionScope condition, which checks the definition scope of the
 * feature held in the setup context against the configured Scope.
 */
using System;
using System.ComponentModel;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("IsFeatureDefinitionScope")]
    public sealed class IsFeatureDefinitionScopeCondition : BaseCondition
    {
        public IsFeatureDefinitionScopeCondition() : base("IsFeatureScopeCondition")
        {

        }

        /// <summary>
        /// Defaults to Farm, so an unconfigured condition matches only farm-scoped definitions.
        /// </summary>
        private SPFeatureDefinitionScope definitionScope = SPFeatureDefinitionScope.Farm;

        [Browsable(true)]
        public SPFeatureDefinitionScope Scope
        {
            get { return definitionScope; }
            set { definitionScope = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            SPFeature feature = ctx.GetSubobject<SPFeature>();
            // No feature in the context means false.
            if (object.ReferenceEquals(feature, null))
                return false;

            bool result = false;
            try
            {
                SPFeatureDefinitionScope featureScope = feature.FeatureDefinitionScope;
                // Scope None acts as a wildcard: any feature whose definition scope is not None
                // passes. Any other value needs an exact match.
                if (Scope != SPFeatureDefinitionScope.None)
                    result = featureScope == Scope;
                else
                    result = featureScope != SPFeatureDefinitionScope.None;
            }
            catch (Exception ex)
            {
                // A failure reading the scope is logged against the feature's definition ID, and
                // the condition answers false.
                ctx.Log.Warn(string.Format("Failed to check feature scope {0}",feature.DefinitionId), ex);
            }

            return result;
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsFeatureDefinitionScopeCondition));
    }
}
