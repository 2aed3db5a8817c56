/*
 * Registers the IsSPVersion condition. It passes the local farm's build major version and the
 * configured Version string to VersionUtility.VersionsAreCompatible and returns that answer.
 */
using System;
using System.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("IsSPVersion")]
    public sealed class IsSharepointVersionCondition : BaseCondition
    {
        public IsSharepointVersionCondition() : base("IsSPVersion")
        {

        }

        private string version;

        [Browsable(true)]
        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            bool result = false;

            // Only the major component of the farm build is passed, so the farm's minor and build
            // numbers cannot affect the result.
            result = VersionUtility.VersionsAreCompatible(SPFarm.Local.BuildVersion.Major, Version);

            return result;
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsSharepointVersionCondition));
    }
}
