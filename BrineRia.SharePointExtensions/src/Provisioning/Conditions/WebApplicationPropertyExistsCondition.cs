/*
 * Tests whether a named key is present in the property bag of the web application that hosts the
 * context's site collection, whatever its value is. The name is a plain string and is not
 * evaluated.
 */
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    /// <summary>
    /// Check if a certain property exists in the SharePoint web application.
    /// </summary>
    [SetupCondition("WebApplicationPropertyExists")]
    public sealed class WebApplicationPropertyExistsCondition : BaseCondition
    {
        static readonly ILog s_log = LogFactory.GetLogger(typeof(WebApplicationPropertyExistsCondition));
        /// <summary>
        /// Used literally as the property key, without ctx.Eval.
        /// </summary>
        private string property;

        public WebApplicationPropertyExistsCondition()
            : base("WebApplicationPropertyExists")
        {
        }
        /// <summary>
        /// The name of the property 
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        public string Property
        {
            get { return property; }
            set { property = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            bool result = false;

            // The web application is reached through ctx.Site, so the context must have a site.
            result = ctx.Site.WebApplication.Properties.ContainsKey(Property);

            return result;
        }
    }
}
