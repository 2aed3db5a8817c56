/*
 * Tests whether the setup version recorded in the context has reached a required value. Check
 * reads the current version through SetupVersioning and compares its string form with the Version
 * property using VersionUtility.
 */
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using System;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("DefinitionVersion")]
    public sealed class DefinitionVersionCondition : BaseCondition
    {
        static readonly ILog s_log = LogFactory.GetLogger(typeof(DefinitionVersionCondition));

        private string version;

        public DefinitionVersionCondition()
            : base("DefinitionVersion")
        {
        }

        [SetupProperty(true)]
        [System.ComponentModel.Browsable(true)]
        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            bool result = false;

            // When the context yields no current version, the condition is false without any
            // comparison.
            Version currentVersion = SetupVersioning.GetCurrentVersionFromContext(ctx);

            if (currentVersion == null)
            {
                return result;
            }

            result = VersionUtility.CompareVersions(currentVersion.ToString(), Version) >= 0;

            return result;
        }
    }
}
