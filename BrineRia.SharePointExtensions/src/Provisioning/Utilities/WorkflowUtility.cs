/*
 * Saves a changed workflow association through the association collection of its owner, checking
 * the content type first, then the list, then the web. The first owner found is used, and true
 * means an update was issued.
 */
using Microsoft.SharePoint.Workflow;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
    internal static class WorkflowUtility
    {
        internal static bool UpdateAssociation(SetupContext ctx, SPWorkflowAssociation wfAssociation)
        {
            if (wfAssociation == null)
                return false;

            if (wfAssociation.ParentContentType != null)
            {
                wfAssociation.ParentContentType.WorkflowAssociations.Update(wfAssociation);
                return true;
            }

            if (wfAssociation.ParentList != null)
            {
                wfAssociation.ParentList.WorkflowAssociations.Update(wfAssociation);
                return true;
            }

            if (wfAssociation.ParentWeb != null)
            {
                wfAssociation.ParentWeb.WorkflowAssociations.Update(wfAssociation);
                return true;
            }

            // No owner was set, so nothing was saved.
            return false;
        }
    }
}
