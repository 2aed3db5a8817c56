// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
namespace Microsoft.SharePoint
{
    /// <summary>
    /// The item of a form's context, set by SharePoint's form code (and, through reflection, by field editors).
    /// </summary>
    public sealed partial class SPContext
    {
        private SPItem m_item;

        private bool m_isItemIdSet;
    }
}
