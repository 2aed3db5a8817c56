/*
 * Checks whether a feature is activated at a given scope. BaseEnabledFeatureCondition turns Id, or
 * failing that Name, into a feature ID, asks the subclass's GetScope which scope to look at, and
 * then calls the FeatureUtility check for the context's web, site collection, web application or
 * farm. Four subclasses fix the scope to Web, Site, WebApplication or Farm, and
 * IsEnabledFeatureCondition takes it from its Scope property. Errors inside the check are logged
 * as warnings and give false.
 */
using System;
using System.ComponentModel;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    public abstract class BaseEnabledFeatureCondition : BaseCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(BaseEnabledFeatureCondition));

        private Guid featureId;
        private string featureName;

        protected BaseEnabledFeatureCondition(string name)
            : base(name)
        {
        }

        [Browsable(true)]
        public Guid Id
        {
            get { return featureId; }
            set { featureId = value; }
        }

        [Browsable(true)]
        public string Name
        {
            get { return featureName; }
            set { featureName = value; }
        }

        /// <summary>
        /// Id wins over Name when both are set. A name that TryGetFeatureId can't resolve gives
        /// false. When neither is set, a SetupException is thrown, and the catch below logs it and
        /// leaves the result false.
        /// </summary>
        public override bool Check(SetupContext ctx)
        {
            bool check = false;

            try
            {
                Guid fid = Guid.Empty;

                if (Id != Guid.Empty)
                {
                    fid = Id;
                }
                else if (!string.IsNullOrEmpty(Name))
                {
                    if (!FeatureUtility.TryGetFeatureId(Name, ref fid))
                    {
                        return false;
                    }
                }
                else
                {
                    throw new SetupException("Missing feature ID for compare");
                }

                // A scope outside the four handled values, such as the unset default of
                // IsEnabledFeatureCondition, yields false.
                SPFeatureScope scope = this.GetScope();

                if (scope == SPFeatureScope.Web)
                {
                    check = FeatureUtility.IsFeatureEnabled(ctx.Web, fid);
                }
                else if (scope == SPFeatureScope.Site)
                {
                    check = FeatureUtility.IsFeatureEnabled(ctx.Site, fid);
                }
                else if (scope == SPFeatureScope.WebApplication)
                {
                    // The web application is reached through the context's site collection.
                    check = FeatureUtility.IsFeatureEnabled(ctx.Site.WebApplication, fid);
                }
                else if (scope == SPFeatureScope.Farm)
                {
                    check = FeatureUtility.IsFarmFeatureEnabled(fid);
                }
                else
                {
                    check = false;
                }
            }
            catch (Exception ex)
            {
                // The message reports Id, which stays Guid.Empty when the feature was given by
                // Name.
                ctx.Log.Warn(string.Format("Failed to check feature installation {0}", this.Id), ex);
            }

            return check;
        }

        /// <summary>
        /// Called once per Check to choose which of the four enabled checks to run.
        /// </summary>
        protected abstract SPFeatureScope GetScope();
    }

    [SetupCondition("IsWebFeatureEnabled")]
    public sealed class IsEnabledWebFeatureCondition : BaseEnabledFeatureCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsEnabledWebFeatureCondition));

        public IsEnabledWebFeatureCondition()
            : base("IsWebFeatureEnabled")
        {
        }

        protected override SPFeatureScope GetScope()
        {
            return SPFeatureScope.Web;
        }
    }

    [SetupCondition("IsSiteFeatureEnabled")]
    public sealed class IsEnabledSiteFeatureCondition : BaseEnabledFeatureCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsEnabledSiteFeatureCondition));

        public IsEnabledSiteFeatureCondition()
            : base("IsSiteFeatureEnabled")
        {
        }
        protected override SPFeatureScope GetScope()
        {
            return SPFeatureScope.Site;
        }
    }
        
    [SetupCondition("IsWebApplicationFeatureEnabled")]
    public sealed class IsEnabledWebApplicationFeatureCondition : BaseEnabledFeatureCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsEnabledWebApplicationFeatureCondition));

        public IsEnabledWebApplicationFeatureCondition()
            : base("IsWebApplicationFeatureEnabled")
        {
        }
        protected override SPFeatureScope GetScope()
        {
            return SPFeatureScope.WebApplication;
        }
    }

    [SetupCondition("IsFarmFeatureEnabled")]
    public sealed class IsEnabledFarmFeatureCondition : BaseEnabledFeatureCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsEnabledFarmFeatureCondition));

        public IsEnabledFarmFeatureCondition()
            : base("IsFarmFeatureEnabled")
        {
        }
        protected override SPFeatureScope GetScope()
        {
            return SPFeatureScope.Farm;
        }
    }

    [SetupCondition("IsFeatureEnabled")]
    public sealed class IsEnabledFeatureCondition : BaseEnabledFeatureCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsEnabledFeatureCondition));

        /// <summary>
        /// The cast of -1 stands for an unset scope. Unless Scope is assigned, Check matches none
        /// of its branches and returns false.
        /// </summary>
        private SPFeatureScope scope = (SPFeatureScope) (-1);

        public IsEnabledFeatureCondition() 
            : base("IsFeatureEnabled")
        {
        }

        [Browsable(true)]
        public SPFeatureScope Scope
        {
            get { return scope; }
            set { scope = value; }
        }

        protected override SPFeatureScope GetScope()
        {
            return this.Scope;
        }
    }
}
