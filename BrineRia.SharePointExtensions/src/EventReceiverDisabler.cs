using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions
{
/**
 * You'll need this class in cases where your code is triggered by EventReceivers and ends up updating the data some way.
 * If you do that, SharePoint will start a new chain of Event Firing---your my-list-insert handle will call an EventReceiver when 
 * it does an SPListItem.Update() which calls your my-list-insert handler again. This results in either recursion or multiple update
 * events being fired, unless you cancel the Event first or surpress Event firing (to do that, use this class).
 * 
 * The needed DLLS are: Microsoft.SharePoint.dll, Microsoft.SharePoint.Security.dll
 * 
 * Use it like:
 *		using (EventReceiverDisabler disableEvents = new EventReceiverDisabler())
 *		{
 *			myListItem.Update(); // or whatever you need to do that would normally trigger this event again.
 *		}  
 *
 * Do not use this class in situations where you want to have your EventReceiver to trigger again (e.g. your Event Receiver initializes
 * an object that gets changed by some other Event Receiver).     
 */
	public sealed class EventReceiverDisabler : System.IDisposable
	{
		/// <summary>
		/// Kept so Dispose re-enables firing on the same instance; nesting a receiver is how this
		/// class reaches the EventFiringEnabled setter.
		/// </summary>
		private readonly EventReceiverDisablerEventReceiver receiver;

		public static void ItemUpdate(SPListItem item)
		{
			ItemUpdate(item, true);
		}

		public static void ItemUpdate(SPListItem item, bool incrementVersion)
		{
			// The using block re-enables event firing even when the update throws.
			using (new EventReceiverDisabler())
			{
				if (incrementVersion)
				{
					item.Update();
				}
				else
				{
					// With incrementVersion false the current version is overwritten instead of a
					// new one being created.
					item.UpdateOverwriteVersion();
				}
			}
		}

		public static void ItemSystemUpdate(SPListItem item)
		{
			ItemSystemUpdate(item, true);
		}

		public static void ItemSystemUpdate(SPListItem item, bool incrementVersion)
		{
			using (new EventReceiverDisabler())
			{
				// The flag is passed straight to SystemUpdate.
				item.SystemUpdate(incrementVersion);
			}
		}

		/// <summary>
		/// Disables Events
		/// </summary>
		public EventReceiverDisabler() 
		{
			this.receiver = new EventReceiverDisablerEventReceiver();
			// Firing is off from construction on and comes back only through Dispose, so an
			// instance that is never disposed leaves events disabled.
			this.receiver.Disable();
		}

		/// <summary>
		/// Reenables Events when it was used in a using() statement
		/// </summary>
		public void Dispose() 
		{
			// Not guarded against repeat calls; a second Dispose just sets firing to enabled
			// again.
			this.receiver.Enable();
		}

		/// <summary>
		/// Simple EventReceiver that does absolutely nothing - it just stays around waiting for the
		/// Dispose() method to be called so it can re-enable Event firing.
		/// </summary>
		private class EventReceiverDisablerEventReceiver : SPItemEventReceiver 
		{
			/// <summary>
			/// Sets fireing in the current scope to disabled
			/// </summary>
			public void Disable()
			{
				this.EventFiringEnabled = false;
			}
	
			/// <summary>
			/// Enables event firing again.has to be called within the scope of the same
			/// EventFiringUpdater, otherwise is has no effect.
			/// </summary>
			public void Enable()
			{
				this.EventFiringEnabled = true;
			}
		}
	}
}
