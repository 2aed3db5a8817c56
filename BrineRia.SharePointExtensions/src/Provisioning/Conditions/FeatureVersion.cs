/*
 * Provides site-scoped and web-scoped conditions that test whether a feature, found by its ID, is
 * present and whether its version falls within optional Min and Max bounds. The abstract base does
 * all the checking in Check and asks each subclass, through GetFeature, where to look the feature
 * up: in the site collection's feature collection or in the web's. Both bounds are inclusive and
 * are parsed as System.Version strings. Any failure while looking up or comparing makes the
 * condition false.
 */
using System;
using System.ComponentModel;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    public abstract class HasFeatureVersionBaseCondition : BaseCondition
    {
        public HasFeatureVersionBaseCondition(string name) : base(name)
        {
        }

        private Guid featureId;

        [Browsable(true)]
        public Guid FeatureId
        {
            get { return featureId; }
            set { featureId = value; }
        }

        private string minVersion;

        [Browsable(true)]
        public string Min
        {
            get { return minVersion; }
            set { minVersion = value; }
        }
      
        private string maxVersion;

        [Browsable(true)]
        public string Max
        {
            get { return maxVersion; }
            set { maxVersion = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            // An empty ID is a configuration error and is thrown before the try block, so unlike
            // lookup or parse failures it reaches the caller.
            if (featureId == Guid.Empty)
                throw new SetupException("Missing feature ID for compare");

            bool result = false;

            try
            {
                SPFeature feature = GetFeature(ctx, FeatureId);
                if (object.ReferenceEquals(feature, null))
                    return false;

                // Once the feature is found, the result is true unless one of the bounds below
                // rejects it.
                result = true;

                if (!string.IsNullOrEmpty(Min))
                {
                    Version vmin = new Version(Min);
                    if (feature.Version < vmin)
                    {
                        ctx.Log.Info(string.Format("Version of feature {0} is less than {2}",feature.DefinitionId, feature.Version, vmin));
                        return false;
                    }
                }

                if (!string.IsNullOrEmpty(Max))
                {
                    // Max is inclusive as well; a null or empty Max leaves the upper end open.
                    Version vmax = new Version(Max);
                    if (feature.Version > vmax)
                    {
                        ctx.Log.Info(string.Format("Version of feature {0} is greater than {2}", feature.DefinitionId, feature.Version, vmax));
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, whether from an unparsable bound or a failed lookup, means false.
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Supplies the feature to compare; a null return makes Check answer false.
        /// </summary>
        protected abstract SPFeature GetFeature(SetupContext ctx, Guid featureId);

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(HasFeatureVersionBaseCondition));
    }

    [SetupCondition("HasSiteFeatureVersion")]
    public sealed class HasSiteFeatureVersionCondition : HasFeatureVersionBaseCondition
    {
        public HasSiteFeatureVersionCondition()
            : base("HasSiteFeatureVersion")
        {

        }

        protected override SPFeature GetFeature(SetupContext ctx, Guid featureId)
        {
            // Looks in the site collection's feature collection.
            return ctx.Site.Features[featureId];
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(HasSiteFeatureVersionCondition));
    }

    [SetupCondition("HasWebFeatureVersion")]
    public sealed class HasWebFeatureVersionCondition : HasFeatureVersionBaseCondition
    {
        public HasWebFeatureVersionCondition()
            : base("HasWebFeatureVersion")
        {

        }

        protected override SPFeature GetFeature(SetupContext ctx, Guid featureId)
        {
            // Looks in the web's feature collection.
            return ctx.Web.Features[featureId];
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(HasWebFeatureVersionCondition));
    }
}
