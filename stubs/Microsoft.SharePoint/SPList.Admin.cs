// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
namespace Microsoft.SharePoint
{
    /// <summary>
    /// Security of a list: role assignments (SPSecurableObject, inherited from the web), event receivers, custom actions.
    /// </summary>
    public partial class SPList : SPSecurableObject
    {
        private readonly SPEventReceiverDefinitionCollection m_eventReceivers = new SPEventReceiverDefinitionCollection();
        private Microsoft.SharePoint.Workflow.SPWorkflowAssociationCollection m_workflowAssociations;
        private SPUserCustomActionCollection m_userCustomActions;

        internal override SPSecurableObject SecurableParent
        {
            get { return ParentWeb; }
        }

        internal override SPWeb SecurableWeb
        {
            get { return ParentWeb; }
        }

        /// <summary>
        /// The workflows bound here (kept; there is no workflow engine).
        /// </summary>
        public Microsoft.SharePoint.Workflow.SPWorkflowAssociationCollection WorkflowAssociations
        {
            get
            {
                if (m_workflowAssociations == null)
                {
                    m_workflowAssociations = new Microsoft.SharePoint.Workflow.SPWorkflowAssociationCollection();
                }
                return m_workflowAssociations;
            }
        }

        public SPEventReceiverDefinitionCollection EventReceivers
        {
            get { return m_eventReceivers; }
        }

        public SPUserCustomActionCollection UserCustomActions
        {
            get
            {
                if (m_userCustomActions == null)
                {
                    m_userCustomActions = new SPUserCustomActionCollection(SPUserCustomActionScope.List);
                }
                return m_userCustomActions;
            }
        }
    }
}
