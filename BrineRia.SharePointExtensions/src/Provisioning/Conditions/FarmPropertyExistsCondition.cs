/*
 * Tests whether a named key is present in the property bag of the local SharePoint farm, whatever
 * its value is. Unlike the value-comparing farm condition, the name is a plain string, not a
 * SetupProperty.
 */
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    /// <summary>
    /// Check if a certain property exists in the SharePoint farm.
    /// </summary>
    [SetupCondition("FarmPropertyExists")]
    public sealed class FarmPropertyExistsCondition : BaseCondition
    {
        static readonly ILog s_log = LogFactory.GetLogger(typeof(FarmPropertyExistsCondition));

        /// <summary>
        /// Used as given. Unlike SetupProperty values, it is never passed through ctx.Eval.
        /// </summary>
        private string property;

        public FarmPropertyExistsCondition()
            : base("FarmPropertyExists")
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

            // Reads SPFarm.Local directly, so the result does not depend on the site or web in the
            // context.
            result = SPFarm.Local.Properties.ContainsKey(Property);

            return result;
        }
    }
}
