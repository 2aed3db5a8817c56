// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
namespace Microsoft.SharePoint
{
    /// <summary>
    /// An item has role assignments (SPSecurableObject).
    /// </summary>
    public abstract partial class SPItem : SPSecurableObject
    {
    }

    /// <summary>
    /// A list item inherits its role assignments from its list until inheritance is broken.
    /// </summary>
    public partial class SPListItem : SPItem
    {
        internal override SPSecurableObject SecurableParent
        {
            get { return ParentList; }
        }

        internal override SPWeb SecurableWeb
        {
            get { return ParentList.ParentWeb; }
        }
    }
}
