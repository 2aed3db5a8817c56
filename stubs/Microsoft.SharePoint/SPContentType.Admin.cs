// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
namespace Microsoft.SharePoint
{
    /// <summary>
    /// The event receivers of a content type.
    /// </summary>
    public partial class SPContentType
    {
        private readonly SPEventReceiverDefinitionCollection m_eventReceivers = new SPEventReceiverDefinitionCollection();
        private Microsoft.SharePoint.Workflow.SPWorkflowAssociationCollection m_workflowAssociations;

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
    }
}
