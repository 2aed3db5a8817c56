/*
 * Runs child setup actions on the reusable content list, a generic list found under the
 * ReusableContent URL. Like the other catalog list actions it is skipped on sub webs and reports
 * Ignored when the list does not exist.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Utilities;


namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("ReusableContentList")]
    public sealed class ReusableContentListSetupAction : CatalogListSetupAction
    {
        private const string StandardUrl = "ReusableContent";

        public ReusableContentListSetupAction()
            : base("ReusableContentList")
        {
        }

        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return true;
        }

        protected override SPListTemplateType GetCatalogType(SetupContext ctx)
        {
            return SPListTemplateType.GenericList;
        }

        protected override string GetListUrl(SetupContext ctx)
        {
            return StandardUrl;
        }
    }
}
