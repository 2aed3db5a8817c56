/*
 * Registers the HasCulture condition, which asks CultureUtility.IsCultureSupported whether the
 * context web supports the configured Culture.
 */
using System;
using System.ComponentModel;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("HasCulture")]
    public sealed class HasSupportedCultureCondition : BaseCondition
    {
        public HasSupportedCultureCondition() : base("HasCulture")
        {
        }

        private string culture;

        [Browsable(true)]
        public string Culture
        {
            get { return culture; }
            set { culture = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            bool result = false;

            try
            {
                // Any exception from the lookup is swallowed and leaves the result false, so a
                // failing check looks the same as an unsupported culture.
                result = CultureUtility.IsCultureSupported(ctx.Web, Culture);
            }
            catch (Exception)
            {

            }

            return result;
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(HasSupportedCultureCondition));
    }
}
