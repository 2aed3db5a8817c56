/*
 * Compares the web's master page URL, or its custom master page URL in the subclass that asks for
 * that one, against the configured Master value. The base Check gets the raw URL from
 * GetMasterUrl. It then passes that URL to UrlStatusUtility.GetStatus, which assigns the value
 * used for comparison through its out parameter. Subclasses only choose which web property is
 * read.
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
    public abstract class BaseMasterUrlCondition : BaseCondition
    {
        public BaseMasterUrlCondition(string name) : base(name)
        {

        }
        
        private string masterUrl;

        [Browsable(true)]
        public string Master
        {
            get { return masterUrl; }
            set { masterUrl = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            bool result = false;

            string value = GetMasterUrl(ctx);
            UrlStatusUtility.GetStatus(ctx, value, out value);

            // An empty resolved URL matches only an empty Master. Otherwise a full
            // case-insensitive match wins. A Master without any slash is compared with just the
            // leaf name, so "custom.master" matches "/_catalogs/masterpage/custom.master". A
            // Master that contains a slash and is not an exact match fails.
            if (String.IsNullOrEmpty(value))
                result = String.IsNullOrEmpty(Master);
            else if (value.Equals(Master, StringComparison.OrdinalIgnoreCase))
                result = true;
            else if (!String.IsNullOrEmpty(Master) && !Master.Contains("/"))
                result = BrineRia.Common.Utils.UrlUtility.GetLeafName(value).Equals(Master, StringComparison.OrdinalIgnoreCase);

            return result;
        }

        protected abstract string GetMasterUrl(SetupContext ctx);
    }

    [SetupCondition("IsMasterUrl")]
    public sealed class IsMasterUrlCondition : BaseMasterUrlCondition
    {
        public IsMasterUrlCondition() : base("IsMasterUrl")
        {

        }

        protected override string GetMasterUrl(SetupContext ctx)
        {
            return ctx.Web.MasterUrl;
        }
    }

    [SetupCondition("IsCustomMasterUrl")]
    public sealed class IsCustomMasterUrlCondition : BaseMasterUrlCondition
    {
        public IsCustomMasterUrlCondition() : base("IsCustomMasterUrl")
        {

        }

        protected override string GetMasterUrl(SetupContext ctx)
        {
            return ctx.Web.CustomMasterUrl;
        }
    }   
}
