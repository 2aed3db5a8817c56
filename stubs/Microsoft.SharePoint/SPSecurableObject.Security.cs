// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Where a securable object keeps its own role assignments and whether it uses them.
    /// </summary>
    public abstract partial class SPSecurableObject
    {
        private RoleState m_roleState;

        internal virtual RoleState SecurityState
        {
            get { return m_roleState ?? (m_roleState = new RoleState(this)); }
        }

        internal sealed class RoleState
        {
            internal readonly SPRoleAssignmentCollection Own;
            internal bool Unique;

            internal RoleState(SPSecurableObject owner)
            {
                Own = new SPRoleAssignmentCollection(owner);
            }
        }
    }

    /// <summary>
    /// Each SPListItem of an item is a new object, so the list keeps the item's role state by its row;
    /// a new item's own state is kept once the item is.
    /// </summary>
    public sealed partial class SPListItem
    {
        internal override RoleState SecurityState
        {
            get { return Row == null ? base.SecurityState : KeptSecurityState(); }
        }

        internal RoleState KeptSecurityState()
        {
            RoleState state;
            if (!ParentList.ItemRoleStates.TryGetValue(Row, out state))
            {
                state = base.SecurityState;
                ParentList.ItemRoleStates[Row] = state;
            }
            return state;
        }
    }

    public partial class SPList
    {
        private Dictionary<Hashtable, SPSecurableObject.RoleState> m_itemRoleStates;

        internal Dictionary<Hashtable, SPSecurableObject.RoleState> ItemRoleStates
        {
            get { return m_itemRoleStates ?? (m_itemRoleStates = new Dictionary<Hashtable, SPSecurableObject.RoleState>()); }
        }
    }
}
