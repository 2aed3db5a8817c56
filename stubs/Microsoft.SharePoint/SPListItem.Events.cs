// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Item events: adding, updating and deleting an item call the item event receivers registered on its list,
    /// in this thread, unless event firing is switched off in it.
    /// </summary>
    public sealed partial class SPListItem
    {
        private void FireItemEvent(SPEventReceiverType type)
        {
            if (!SPEventReceiverBase.FiringEnabled)
            {
                return;
            }
            foreach (SPEventReceiverDefinition definition in m_list.EventReceivers.OfType(type))
            {
                if (!string.IsNullOrEmpty(definition.Url))
                {
                    // A remote event receiver is a web service elsewhere; the stand-in does not call it.
                    continue;
                }
                Type receiverType = SPFeatureDefinition.LoadReceiverAssembly(definition.Assembly).GetType(definition.Class, true);
                SPItemEventReceiver receiver = (SPItemEventReceiver)Activator.CreateInstance(receiverType);
                SPItemEventProperties properties = new SPItemEventProperties(type, m_list, this, ID);
                properties.ReceiverData = definition.Data;
                switch (type)
                {
                    case SPEventReceiverType.ItemAdding:
                        receiver.ItemAdding(properties);
                        break;
                    case SPEventReceiverType.ItemUpdating:
                        receiver.ItemUpdating(properties);
                        break;
                    case SPEventReceiverType.ItemDeleting:
                        receiver.ItemDeleting(properties);
                        break;
                    case SPEventReceiverType.ItemAdded:
                        receiver.ItemAdded(properties);
                        break;
                    case SPEventReceiverType.ItemUpdated:
                        receiver.ItemUpdated(properties);
                        break;
                    default:
                        receiver.ItemDeleted(properties);
                        break;
                }
            }
        }
    }
}
