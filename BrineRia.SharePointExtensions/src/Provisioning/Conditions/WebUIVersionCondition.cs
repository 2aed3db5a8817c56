/*
 * Defines three UI version conditions. IsUIVersion compares the context web's UIVersion with an
 * expression such as "4", ">=4" or "<15", which is parsed when the UIVersion property is set into
 * a number and a comparer code that Check switches on. AllowUIVersionUpgradeInSite and
 * AllowUIVersionUpgrade report whether UI version configuration is enabled on the site collection
 * and on the web, respectively.
 */
using System;
using System.ComponentModel;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("IsUIVersion")]
    public sealed class IsUIVersionCondition : BaseCondition
    {
        public IsUIVersionCondition() : base("IsUIVersion")
        {
        }

        private string uiversion;

        /// <summary>
        /// Zero means no version has been parsed, and Check throws in that case.
        /// </summary>
        private int uiversionNumber;

        /// <summary>
        /// Comparer code: -2 for &lt;, -1 for &lt;=, 0 for equality, 1 for &gt;= and 2 for &gt;.
        /// </summary>
        private int uiversionComparer;

        [Browsable(true)]
        public string UIVersion
        {
            get { return uiversion; }
            set
            {
                uiversion = value;
                // Parsing runs on assignment, so a bad value throws from the setter rather than
                // from Check.
                ParseVersion();
            }
        }

        public override bool Check(SetupContext ctx)
        {
            // This check sits outside the try block, so a missing version reaches the caller.
            // Errors while reading the web are swallowed and leave the result false.
            if (uiversionNumber == 0)
                throw new SetupException("Missing version number for compare");

            bool result = false;

            try
            {
                switch (uiversionComparer)
                {
                    case -2:
                        result = ctx.Web.UIVersion < uiversionNumber;
                        break;
                    case -1:
                        result = ctx.Web.UIVersion <= uiversionNumber;
                        break;
                    case 1:
                        result = ctx.Web.UIVersion >= uiversionNumber;
                        break;
                    case 2:
                        result = ctx.Web.UIVersion > uiversionNumber;
                        break;
                    default:
                        result = ctx.Web.UIVersion == uiversionNumber;
                        break;
                }

            }
            catch (Exception)
            {

            }

            return result;
        }

        private void ParseVersion()
        {
            // Null or empty input leaves the earlier number and comparer in place.
            if (string.IsNullOrEmpty(uiversion))
                    return;

            // Longer prefixes are matched first, so "<=4" gives comparer -1 and number 4. Testing
            // "<" first would leave "=4" for int.Parse. A value with no prefix, such as "15",
            // means equality.
            if (UIVersion.StartsWith("<="))
            {
                uiversionComparer = -1;
                uiversionNumber = int.Parse(uiversion.Substring(2));
            }
            else if (UIVersion.StartsWith("<"))
            {
                uiversionComparer = -2;
                uiversionNumber = int.Parse(uiversion.Substring(1));
            }
            else if (UIVersion.StartsWith(">="))
            {
                uiversionComparer = 1;
                uiversionNumber = int.Parse(uiversion.Substring(2));
            }
            else if (UIVersion.StartsWith(">"))
            {
                uiversionComparer = 2;
                uiversionNumber = int.Parse(uiversion.Substring(1));
            }
            else
            {
                uiversionComparer = 0;
                uiversionNumber = int.Parse(uiversion);
            }
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsUIVersionCondition));
    }

    [SetupCondition("AllowUIVersionUpgradeInSite")]
    public sealed class IsUIVersionConfiguredSiteCondition : BaseCondition
    {
        public IsUIVersionConfiguredSiteCondition()
            : base("AllowUIVersionUpgradeInSite")
        {

        }

        public override bool Check(SetupContext ctx)
        {
            bool result = false;

            // Reads the site collection's flag, not the web's.
            result = ctx.Site.UIVersionConfigurationEnabled;

            return result;
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsUIVersionConfiguredSiteCondition));
    }

    [SetupCondition("AllowUIVersionUpgrade")]
    public sealed class IsUIVersionConfiguredCondition: BaseCondition
    {
        public IsUIVersionConfiguredCondition()
            : base("AllowUIVersionUpgrade")
        {

        }

        public override bool Check(SetupContext ctx)
        {
            bool result = false;

            // Reads the web's own flag.
            result = ctx.Web.UIVersionConfigurationEnabled;

            return result;
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsUIVersionConfiguredCondition));
    }
}
