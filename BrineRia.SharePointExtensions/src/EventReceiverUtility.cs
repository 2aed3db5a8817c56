using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using BrineRia.Common.Logging;
using BrineRia.Common.Utils;

namespace BrineRia.SharePointExtensions
{
	#region EventReceiverUtility

	/// <summary>
	/// Provides utility methods for working with event receivers. 
	/// </summary>
	public static class EventReceiverUtility
	{
		#region Syncron event determination
		/// <summary>
		/// Indicates whether the event handling mode is syncron (blocking).
		/// </summary>
		/// <param name="eventProperties">Properties of the event</param>
		/// <returns>Returns true if the event handling is blocking (syncron), otherwise false (asyncron or unknown type)</returns>
		public static bool IsSyncronEvent(SPItemEventProperties eventProperties)
		{
			// Null is rejected explicitly rather than failing later on the EventType access.
			if (eventProperties == null) {
				throw new ArgumentNullException("eventProperties", "EventProperties must not be null.");
			}
			return EventReceiverUtility.IsSyncronEvent(eventProperties.EventType);
		}
		/// <summary>
		/// Indicates whether the event handling mode is syncron (blocking).
		/// </summary>
		/// <param name="eventProperties">Properties of the event</param>
		/// <returns>Returns true if the event handling is blocking (syncron), otherwise false (asyncron or unknown type)</returns>
		public static bool IsSyncronEvent(SPListEventProperties eventProperties)
		{
			if (eventProperties == null) {
				throw new ArgumentNullException("eventProperties", "EventProperties must not be null.");
			}
			return EventReceiverUtility.IsSyncronEvent(eventProperties.EventType);
		}
		/// <summary>
		/// Indicates whether the event handling mode is syncron (blocking).
		/// </summary>
		/// <param name="eventProperties">Properties of the event</param>
		/// <returns>Returns true if the event handling is blocking (syncron), otherwise false (asyncron or unknown type)</returns>
		public static bool IsSyncronEvent(SPWebEventProperties eventProperties)
		{
			if (eventProperties == null) {
				throw new ArgumentNullException("eventProperties", "EventProperties must not be null.");
			}
			return EventReceiverUtility.IsSyncronEvent(eventProperties.EventType);
		}
		/// <summary>
		/// Indicates whether the event handling mode is syncron (blocking).
		/// </summary>
		/// <param name="receiverType"></param>
		/// <returns>Returns true if the event handling is blocking (syncron), otherwise false (asyncron or unknown type)</returns>
		public static bool IsSyncronEvent(SPEventReceiverType receiverType)
		{
			// Only the "-ing" before-events are listed. Every other value, including after-events
			// and any type not listed, yields false.
			return (receiverType == SPEventReceiverType.FieldAdding ||
				receiverType == SPEventReceiverType.FieldUpdating ||
				receiverType == SPEventReceiverType.FieldDeleting ||
				receiverType == SPEventReceiverType.ItemAdding ||
				receiverType == SPEventReceiverType.ItemUpdating ||
				receiverType == SPEventReceiverType.ItemDeleting ||
				receiverType == SPEventReceiverType.ItemCheckingIn ||
				receiverType == SPEventReceiverType.ItemCheckingOut ||
				receiverType == SPEventReceiverType.ItemFileMoving ||
				receiverType == SPEventReceiverType.ItemAttachmentAdding ||
				receiverType == SPEventReceiverType.ItemAttachmentDeleting ||
				receiverType == SPEventReceiverType.WebAdding ||
				receiverType == SPEventReceiverType.WebDeleting ||
				receiverType == SPEventReceiverType.WebMoving ||
				receiverType == SPEventReceiverType.ListAdding ||
				receiverType == SPEventReceiverType.ListDeleting ||
				receiverType == SPEventReceiverType.SiteDeleting);
		}
		#endregion
		#region Checkin event determination
		/// <summary>
		/// a7) Determine item_CheckedIn event.
		/// </summary>
		/// <param name="eventProperties">EventProperties</param>
		/// <returns>return true in case of SPCheckin event, otherwise false</returns>
		public static bool IsCheckinEvent(SPItemEventProperties eventProperties) { 
			// Only if it is checkin event, this should work !! 
			// First check checkout and then check in is not working in case of
			// Same file edit by multiple users.  If the same file get checkin/out by
			// Same user we can also handle the code without check in check out hack
			// Logic is based on the support from sharepoint team to detect the checkin event
			// only from EventProperties.  
			// Rest of the events (checkin/out) can not be detected from EventProperties
			// in case they are called from code or ChecOutChangeProperties can be used in ItemAdded and ItemUpdate event
			if (eventProperties == null) {
				throw new ArgumentNullException("eventProperties", "EventProperties must not be null.");
			}
			// A check-in is recognised when the checked-out-by value is present before the event
			// and absent after it. Per the note above, only check-in can be told apart this way.
			return (eventProperties.AfterProperties["vti_sourcecontrolcheckedoutby"] == null &&
					eventProperties.BeforeProperties["vti_sourcecontrolcheckedoutby"] != null);
		}
		#endregion
		#region Add Event Receiver
		/// <summary>
		/// Add specific of MS SharePoint Listserver (WSS 2) / MS Portalserver 2003 event receiver to SPList. If the event receiver already exists, the event receiver 
		/// is updated.
		/// </summary>
		/// <param name="list">list object</param>
		/// <param name="eventHandlerType">fully qualified class name of event receiver implementation</param>
		/// <param name="receiverType">event receiver type</param>
		/// <param name="sequenceNumber">order of execution (sequence number)</param>
		/// <param name="data">data provided e.g. to event receiver constructor with one argument</param>
		public static void AddEventReceiver(SPList list, Type eventHandlerType, SPEventReceiverType receiverType, int sequenceNumber, string data)
		{
			// The public wrappers log and swallow every exception, so a failed add is only visible
			// in the log.
			try	{
				EventReceiverUtility.AddEventReceiver(list.EventReceivers, eventHandlerType, receiverType, sequenceNumber, data);
			}
			catch(Exception ex)	{
				s_log.Error(String.Format("Could not add event receiver {1} to list {0}. {2}", list.Title, eventHandlerType.FullName, ex.Message), ex);
			}
		}
		/// <summary>
		/// Add specific of MS SharePoint Listserver (WSS 2) / MS Portalserver 2003 event receiver to SPContentType. If the event receiver already exists, the event receiver 
		/// is updated.
		/// </summary>
		/// <param name="ct">content type object</param>
		/// <param name="eventHandlerType">fully qualified class name of event receiver implementation</param>
		/// <param name="receiverType">event receiver type</param>
		/// <param name="sequenceNumber">order of execution (sequence number)</param>
		/// <param name="data">data provided e.g. to event receiver constructor with one argument</param>
		public static void AddEventReceiver(SPContentType ct, Type eventHandlerType, SPEventReceiverType receiverType, int sequenceNumber, string data)
		{
			try	{
				EventReceiverUtility.AddEventReceiver(ct.EventReceivers, eventHandlerType, receiverType, sequenceNumber, data);
			}
			catch(Exception ex)	{
				s_log.Error(String.Format("Could not add event receiver {1} to content type {0}. {2}", ct.Name, eventHandlerType.FullName, ex.Message), ex);
			}
		}
		/// <summary>
		/// Add specific of MS SharePoint Listserver (WSS 2) / MS Portalserver 2003 event receiver to SPWeb. If the event receiver already exists, the event receiver 
		/// is updated.
		/// </summary>
		/// <param name="web">web object</param>
		/// <param name="eventHandlerType">fully qualified class name of event receiver implementation</param>
		/// <param name="receiverType">event receiver type</param>
		/// <param name="sequenceNumber">order of execution (sequence number)</param>
		/// <param name="data">data provided e.g. to event receiver constructor with one argument</param>
		public static void AddEventReceiver(SPWeb web, Type eventHandlerType, SPEventReceiverType receiverType, int sequenceNumber, string data)
		{
			try	{
				EventReceiverUtility.AddEventReceiver(web.EventReceivers, eventHandlerType, receiverType, sequenceNumber, data);
			}
			catch(Exception ex)	{
				s_log.Error(String.Format("Could not add event receiver {1} to web {0}. {2}", web.Url, eventHandlerType.FullName, ex.Message), ex);
			}
		}

		/// <summary>
		/// Add specific of MS SharePoint Listserver (WSS 2) / MS Portalserver 2003 event receiver to SPEventReceiverDefinitionCollection. If the event receiver already exists, the event receiver 
		/// is updated.
		/// </summary>
		/// <param name="receivers">event receiver definitions</param>
		/// <param name="eventHandlerType">fully qualified class name of event receiver implementation</param>
		/// <param name="receiverType">event receiver type</param>
		/// <param name="aSequenceNumber">order of execution (sequence number)</param>
		/// <param name="data">data provided e.g. to event receiver constructor with one argument</param>
		internal static void AddEventReceiver(SPEventReceiverDefinitionCollection receivers, Type eventHandlerType, SPEventReceiverType receiverType, int aSequenceNumber, string data)
		{
			try	{
				// The lookup matches handler class, assembly and receiver type only, so re-adding
				// with another sequence number updates the existing definition instead of adding
				// one. When several definitions match, only the first is updated.
				Guid[] ids = EventReceiverUtility.FindEventReceiverIds(receivers, eventHandlerType, receiverType, 0);
				SPEventReceiverDefinition receiver = null;

				if(ids==null || ids.Length == 0) {
					// not existing, create a new one.
					receiver = receivers.Add();
					receiver.Name			= eventHandlerType.Name;
					receiver.Type			= receiverType;
					receiver.Assembly		= eventHandlerType.Assembly.FullName;
					receiver.Class			= eventHandlerType.FullName;
				}
				else {
					// already existing update it 
					receiver = receivers[ids[0]];
				}

				// update 
				receiver.SequenceNumber	= aSequenceNumber;
				// A null data argument keeps the stored Data, so Data cannot be cleared through
				// this method.
				if(data != null) {
					receiver.Data = data;
				}
				// Update is called on every call here, even when nothing differs, unlike the batch
				// variants below.
				receiver.Update();
				if(s_log.IsDebugEnabled) {
					s_log.Debug(String.Format("Added EventReceiver {0}, type={1}, data={2} ", receiver.Name, receiver.Type, receiver.Data));
				}
			}
			catch(Exception ex)	{
				// All exceptions propagate, and the public wrappers catch and log them.
				throw ex;
			}
		}

		/// <summary>
		/// Add specific of MS SharePoint Listserver (WSS 2) / MS Portalserver 2003 event receiver to SPEventReceiverDefinitionCollection. If the event receiver already exists, the event receiver 
		/// is updated.
		/// </summary>
		/// <param name="receivers">event receiver definitions</param>
		/// <param name="eventHandlerType">fully qualified class name of event receiver implementation</param>
		/// <param name="receiverTypes">event receiver types</param>
		/// <param name="sequenceNumberStart">order of execution (sequence number)</param>
		/// <param name="data">data provided e.g. to event receiver constructor with one argument</param>
		internal static bool AddEventReceivers(SPEventReceiverDefinitionCollection receivers, Type eventHandlerType, IList<SPEventReceiverType> receiverTypes, int sequenceNumberStart, string data)
		{
			bool result = false;
			try	{
				// Each type in the list gets the next sequence number in order. Start 10000 with
				// three types gives 10000, 10001, 10002. The counter advances even when a receiver
				// is left unchanged, so numbers stay tied to list positions.
				int sequenceNumber = sequenceNumberStart;
				foreach(SPEventReceiverType receiverType in receiverTypes) {
					bool changed = false;
					
					// find recevier
					Guid[] ids = EventReceiverUtility.FindEventReceiverIds(receivers, eventHandlerType, receiverType, 0);
					SPEventReceiverDefinition receiver = null;

					if(ids==null || ids.Length == 0) {
						// not existing, create a new one.
						receiver = receivers.Add();
						receiver.Name			= eventHandlerType.Name;
						receiver.Type			= receiverType;
						receiver.Assembly		= eventHandlerType.Assembly.FullName;
						receiver.Class			= eventHandlerType.FullName;
						changed					= true;
					}
					else {
						// already existing update it 
						receiver = receivers[ids[0]];
					}

					// update 
					if(receiver.SequenceNumber != sequenceNumber) {
						receiver.SequenceNumber = sequenceNumber;
						changed = true;
					}
					if(data != null && receiver.Data != data) {
						receiver.Data = data;
						changed = true;
					}
					// Update runs only when a property actually differs, so calling this again
					// with the same arguments writes nothing.
					if(changed) {
						receiver.Update();
						if(s_log.IsDebugEnabled) {
							s_log.Debug(String.Format("Added EventReceiver {0}, type={1}, data={2} ", receiver.Name, receiver.Type, receiver.Data));
						}
						// The return value is true if at least one receiver was created or
						// changed.
						result = true;
					}
					sequenceNumber++;
				}
			}
			catch(Exception ex)	{
				throw ex;
			}
			return result;
		}

		/// <summary>
		/// Add specific of MS SharePoint Listserver (WSS 2) / MS Portalserver 2003 event receiver to SPList. If the event receiver already exists, the event receiver 
		/// is updated.
		/// </summary>
		/// <param name="list">list object</param>
		/// <param name="eventHandlerType">fully qualified class name of event receiver implementation</param>
		/// <param name="receiverType">event receiver type</param>
		/// <param name="sequenceNumber">order of execution (sequence number)</param>
		/// <param name="data">data provided e.g. to event receiver constructor with one argument</param>
		/// <param name="sync">event receiver synchronization mode</param>
		public static void AddEventReceiver(SPList list, Type eventHandlerType, SPEventReceiverType receiverType, int sequenceNumber, string data, SPEventReceiverSynchronization sync)
		{
			// Passing a null name means a newly created receiver is named after the handler type.
			EventReceiverUtility.AddEventReceiver(list, null, eventHandlerType, receiverType, sequenceNumber, data, sync);
		}
		/// <summary>
		/// Add specific of MS SharePoint Listserver (WSS 2) / MS Portalserver 2003 event receiver to SPList. If the event receiver already exists, the event receiver 
		/// is updated.
		/// </summary>
		/// <param name="list">list object</param>
		/// <param name="name">name of the event receiver definition</param>
		/// <param name="eventHandlerType">fully qualified class name of event receiver implementation</param>
		/// <param name="receiverType">event receiver type</param>
		/// <param name="sequenceNumber">order of execution (sequence number)</param>
		/// <param name="data">data provided e.g. to event receiver constructor with one argument</param>
		/// <param name="sync">event receiver synchronization mode</param>
		public static void AddEventReceiver(SPList list, string name, Type eventHandlerType, SPEventReceiverType receiverType, int sequenceNumber, string data, SPEventReceiverSynchronization sync)
		{
			try	{
				EventReceiverUtility.AddEventReceiver(list.EventReceivers, name, eventHandlerType, receiverType, sequenceNumber, data, sync);
			}
			catch(Exception ex)	{
				s_log.Error(String.Format("Could not add event receiver {1} to list {0}. {2}", list.Title, eventHandlerType.FullName, ex.Message), ex);
			}
		}
		/// <summary>
		/// Add specific of MS SharePoint Listserver (WSS 2) / MS Portalserver 2003 event receiver to SPContentType. If the event receiver already exists, the event receiver 
		/// is updated.
		/// </summary>
		/// <param name="ct">content type object</param>
		/// <param name="eventHandlerType">fully qualified class name of event receiver implementation</param>
		/// <param name="receiverType">event receiver type</param>
		/// <param name="sequenceNumber">order of execution (sequence number)</param>
		/// <param name="data">data provided e.g. to event receiver constructor with one argument</param>
		/// <param name="sync">event receiver synchronization mode</param>
		public static void AddEventReceiver(SPContentType ct, Type eventHandlerType, SPEventReceiverType receiverType, int sequenceNumber, string data, SPEventReceiverSynchronization sync)
		{
			EventReceiverUtility.AddEventReceiver(ct.EventReceivers, null, eventHandlerType, receiverType, sequenceNumber, data, sync);
		}
		/// <summary>
		/// Add specific of MS SharePoint Listserver (WSS 2) / MS Portalserver 2003 event receiver to SPContentType. If the event receiver already exists, the event receiver 
		/// is updated.
		/// </summary>
		/// <param name="ct">content type object</param>
		/// <param name="name">name of the event receiver definition</param>
		/// <param name="eventHandlerType">fully qualified class name of event receiver implementation</param>
		/// <param name="receiverType">event receiver type</param>
		/// <param name="sequenceNumber">order of execution (sequence number)</param>
		/// <param name="data">data provided e.g. to event receiver constructor with one argument</param>
		/// <param name="sync">event receiver synchronization mode</param>
		public static void AddEventReceiver(SPContentType ct, string name, Type eventHandlerType, SPEventReceiverType receiverType, int sequenceNumber, string data, SPEventReceiverSynchronization sync)
		{
			try	{
				EventReceiverUtility.AddEventReceiver(ct.EventReceivers, name, eventHandlerType, receiverType, sequenceNumber, data, sync);
			}
			catch(Exception ex)	{
				s_log.Error(String.Format("Could not add event receiver {1} to content type {0}. {2}", ct.Name, eventHandlerType.FullName, ex.Message), ex);
			}
		}
		/// <summary>
		/// Add specific of MS SharePoint Listserver (WSS 2) / MS Portalserver 2003 event receiver to SPWeb. If the event receiver already exists, the event receiver 
		/// is updated.
		/// </summary>
		/// <param name="web">web object</param>
		/// <param name="eventHandlerType">fully qualified class name of event receiver implementation</param>
		/// <param name="receiverType">event receiver type</param>
		/// <param name="sequenceNumber">order of execution (sequence number)</param>
		/// <param name="data">data provided e.g. to event receiver constructor with one argument</param>
		/// <param name="sync">event receiver synchronization mode</param>
		public static void AddEventReceiver(SPWeb web, Type eventHandlerType, SPEventReceiverType receiverType, int sequenceNumber, string data, SPEventReceiverSynchronization sync)
		{
			EventReceiverUtility.AddEventReceiver(web, null, eventHandlerType, receiverType, sequenceNumber, data, sync);
		}
		/// <summary>
		/// Add specific of MS SharePoint Listserver (WSS 2) / MS Portalserver 2003 event receiver to SPWeb. If the event receiver already exists, the event receiver 
		/// is updated.
		/// </summary>
		/// <param name="web">web object</param>
		/// <param name="name">name of the event receiver definition</param>
		/// <param name="eventHandlerType">fully qualified class name of event receiver implementation</param>
		/// <param name="receiverType">event receiver type</param>
		/// <param name="sequenceNumber">order of execution (sequence number)</param>
		/// <param name="data">data provided e.g. to event receiver constructor with one argument</param>
		/// <param name="sync">event receiver synchronization mode</param>
		public static void AddEventReceiver(SPWeb web, string name, Type eventHandlerType, SPEventReceiverType receiverType, int sequenceNumber, string data, SPEventReceiverSynchronization sync)
		{
			try	{
				EventReceiverUtility.AddEventReceiver(web.EventReceivers, name, eventHandlerType, receiverType, sequenceNumber, data, sync);
			}
			catch(Exception ex)	{
				s_log.Error(String.Format("Could not add event receiver {1} to web {0}. {2}", web.Url, eventHandlerType.FullName, ex.Message), ex);
			}
		}

		/// <summary>
		/// Add specific of MS SharePoint Listserver (WSS 2) / MS Portalserver 2003 event receiver to SPEventReceiverDefinitionCollection. If the event receiver already exists, the event receiver 
		/// is updated.
		/// </summary>
		/// <param name="receivers">event receiver definitions</param>
		/// <param name="name">name of the event receiver definition</param>
		/// <param name="eventHandlerType">fully qualified class name of event receiver implementation</param>
		/// <param name="receiverType">event receiver type</param>
		/// <param name="aSequenceNumber">order of execution (sequence number)</param>
		/// <param name="data">data provided e.g. to event receiver constructor with one argument</param>
		/// <param name="sync">event receiver synchronization mode</param>
		private static void AddEventReceiver(SPEventReceiverDefinitionCollection receivers, string name, Type eventHandlerType, SPEventReceiverType receiverType, int aSequenceNumber, string data, SPEventReceiverSynchronization sync)
		{
			try	{
				Guid[] ids = EventReceiverUtility.FindEventReceiverIds(receivers, eventHandlerType, receiverType, 0, sync);
				SPEventReceiverDefinition receiver = null;

				if(ids==null || ids.Length == 0) {
					// not existing, create a new one.
					receiver = receivers.Add();
					// The explicit name is used only when the definition is created. An existing
					// definition keeps its name.
					receiver.Name			= name ?? eventHandlerType.Name;
					receiver.Type			= receiverType;
					receiver.Assembly		= eventHandlerType.Assembly.FullName;
					receiver.Class			= eventHandlerType.FullName;
				}
				else {
					// already existing update it 
					receiver = receivers[ids[0]];
				}

				// update 
				receiver.SequenceNumber	= aSequenceNumber;
				if(data != null) {
					receiver.Data = data;
				}
				// The synchronization mode is written on every call, but the lookup above already
				// required this same mode.
				receiver.Synchronization = sync;
				receiver.Update();
				if(s_log.IsDebugEnabled) {
					s_log.Debug(String.Format("Added EventReceiver {0}, type={1}, data={2} ", receiver.Name, receiver.Type, receiver.Data));
				}
			}
			catch(Exception ex)	{
				throw ex;
			}
		}

		/// <summary>
		/// Add specific of MS SharePoint Listserver (WSS 2) / MS Portalserver 2003 event receiver to SPEventReceiverDefinitionCollection. If the event receiver already exists, the event receiver 
		/// is updated.
		/// </summary>
		/// <param name="receivers">event receiver definitions</param>
		/// <param name="eventHandlerType">fully qualified class name of event receiver implementation</param>
		/// <param name="name">name of the event receiver definition</param>
		/// <param name="receiverTypes">event receiver types</param>
		/// <param name="sequenceNumberStart">order of execution (sequence number)</param>
		/// <param name="data">data provided e.g. to event receiver constructor with one argument</param>
		/// <param name="sync">event receiver synchronization mode</param>
		internal static bool AddEventReceivers(SPEventReceiverDefinitionCollection receivers, Type eventHandlerType, string name, IList<SPEventReceiverType> receiverTypes, int sequenceNumberStart, string data, SPEventReceiverSynchronization sync)
		{
			bool result = false;
			try	{
				int sequenceNumber = sequenceNumberStart;
				foreach(SPEventReceiverType receiverType in receiverTypes) {
					bool changed = false;
					
					// find recevier
					Guid[] ids = EventReceiverUtility.FindEventReceiverIds(receivers, eventHandlerType, receiverType, 0, sync);
					SPEventReceiverDefinition receiver = null;

					if(ids==null || ids.Length == 0) {
						// not existing, create a new one.
						receiver = receivers.Add();
						// The name is applied on creation only. Matching above is by class,
						// assembly, type and mode, not by name.
						receiver.Name			= name ?? eventHandlerType.Name;
						receiver.Type			= receiverType;
						receiver.Assembly		= eventHandlerType.Assembly.FullName;
						receiver.Class			= eventHandlerType.FullName;
						receiver.Synchronization= sync;
						changed					= true;
					}
					else {
						// already existing update it 
						receiver = receivers[ids[0]];
					}

					// update 
					if(receiver.Synchronization != sync) {
						receiver.Synchronization = sync;
						changed = true;
					}
					if(receiver.SequenceNumber != sequenceNumber) {
						receiver.SequenceNumber = sequenceNumber;
						changed = true;
					}
					if(data != null && receiver.Data != data) {
						receiver.Data = data;
						changed = true;
					}
					if(changed) {
						receiver.Update();
						if(s_log.IsDebugEnabled) {
							s_log.Debug(String.Format("Added EventReceiver {0}, type={1}, data={2} ", receiver.Name, receiver.Type, receiver.Data));
						}
						result = true;
					}
					sequenceNumber++;
				}
			}
			catch(Exception ex)	{
				throw ex;
			}
			return result;
		}

		/// <summary>
		/// Add specific of MS SharePoint Listserver (WSS 2) / MS Portalserver 2003 event receiver to SPEventReceiverDefinitionCollection. If the event receiver already exists, the event receiver 
		/// is updated.
		/// </summary>
		/// <param name="receivers">event receiver definitions</param>
		/// <param name="name">event receiver name, if null then named and matched by url</param>
		/// <param name="url">remote event receiver url</param>
		/// <param name="receiverTypes">event receiver types</param>
		/// <param name="sequenceNumberStart">order of execution (sequence number)</param>
		/// <param name="data">data provided e.g. to event receiver constructor with one argument</param>
		/// <param name="sync">event receiver synchronization mode</param>
		internal static bool AddRemoteEventReceivers(SPEventReceiverDefinitionCollection receivers, string name, string url, IList<SPEventReceiverType> receiverTypes, int sequenceNumberStart, string data, SPEventReceiverSynchronization sync)
		{
			bool result = false;
			try	{
				int sequenceNumber = sequenceNumberStart;
				foreach(SPEventReceiverType receiverType in receiverTypes) {
					bool changed = false;
					
					// find recevier
					Guid[] ids = EventReceiverUtility.FindRemoteEventReceiverIds(receivers, name, name == null ? url : null, receiverType, 0);
					SPEventReceiverDefinition receiver = null;

					if(ids==null || ids.Length == 0) {
						// not existing, create a new one.
						receiver = receivers.Add();
						// Without an explicit name, the URL becomes the receiver name. This
						// matches the lookup by URL when name is null.
						receiver.Name			= name ?? url;
						receiver.Type			= receiverType;
						receiver.Url			= url;
						changed					= true;
					}
					else {
						// already existing update it 
						receiver = receivers[ids[0]];
						// Only reachable for a match by name, because a match by URL already has
						// this URL apart from letter case. A difference in case alone also counts
						// as a change here.
						if(receiver.Url != url) {
							receiver.Url = url;
							changed	= true;
						}
					}

					// update 
					if(receiver.SequenceNumber != sequenceNumber) {
						receiver.SequenceNumber = sequenceNumber;
						changed = true;
					}
					if(data != null && receiver.Data != data) {
						receiver.Data = data;
						changed = true;
					}
					if(changed) {
						receiver.Update();
						if(s_log.IsDebugEnabled) {
							s_log.Debug(String.Format("Added EventReceiver {0}, type={1}, data={2} ", receiver.Name, receiver.Type, receiver.Data));
						}
						result = true;
					}
					sequenceNumber++;
				}
			}
			catch(Exception ex)	{
				throw ex;
			}
			return result;
		}
		#endregion
		#region Remove Event Receiver
		/// <summary>
		/// Remove the event receiver from the specified list.
		/// </summary>
		/// <param name="list"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		public static void RemoveEventReceiver(SPList list, Type eventHandlerType, SPEventReceiverType receiverType) {
			try
			{
				EventReceiverUtility.RemoveEventReceiver(list.EventReceivers, eventHandlerType, receiverType);
			}
			catch(Exception ex)
			{
				s_log.Error(String.Format("Could not delete event receiver {1} to list {0}. {2}", list.Title, eventHandlerType.FullName, ex.Message), ex); 
			}
		}
		/// <summary>
		/// Remove the event receiver from the specified content type.
		/// </summary>
		/// <param name="ct"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		public static void RemoveEventReceiver(SPContentType ct, Type eventHandlerType, SPEventReceiverType receiverType) {
			try
			{
				EventReceiverUtility.RemoveEventReceiver(ct.EventReceivers, eventHandlerType, receiverType);
			}
			catch(Exception ex)
			{
				s_log.Error(String.Format("Could not delete event receiver {1} to content type {0}. {2}", ct.Name, eventHandlerType.FullName, ex.Message), ex); 
			}
		}
		/// <summary>
		/// Remove the event receiver from the specified web.
		/// </summary>
		/// <param name="list"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		public static void RemoveEventReceiver(SPWeb web, Type eventHandlerType, SPEventReceiverType receiverType) {
			try
			{
				EventReceiverUtility.RemoveEventReceiver(web.EventReceivers, eventHandlerType, receiverType);
			}
			catch(Exception ex)
			{
				s_log.Error(String.Format("Could not delete event receiver {1} from web {0}. {2}", web.Url, eventHandlerType.FullName, ex.Message), ex); 
			}
		}
		/// <summary>
		/// Remove the event receiver from the specified list.
		/// </summary>
		/// <param name="receivers"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		private static void RemoveEventReceiver(SPEventReceiverDefinitionCollection receivers, Type eventHandlerType, SPEventReceiverType receiverType) {
			try {
				Guid[] ids = EventReceiverUtility.FindEventReceiverIds(receivers, eventHandlerType, receiverType, 0);
				if(ids != null && ids.Length > 0) {
					SPEventReceiverDefinition receiver;
					// Every matching definition is deleted, whatever its sequence number, so
					// duplicates of the same class and type all go.
					foreach(Guid id in ids) {
						receiver = receivers[id];
						// Name and Type are still read from the deleted definition for the debug
						// message below.
						receiver.Delete();
						if(s_log.IsDebugEnabled) {
							s_log.Debug(String.Format("Removed EventReceiver {0}, type={1} ", receiver.Name, receiver.Type));
						}
					}
				}
			}
			catch(Exception ex) {
				throw ex;
			}
		}

		/// <summary>
		/// Remove the event receiver from the specified list.
		/// </summary>
		/// <param name="list"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		/// <param name="sync"></param>
		public static void RemoveEventReceiver(SPList list, Type eventHandlerType, SPEventReceiverType receiverType, SPEventReceiverSynchronization sync) {
			try
			{
				EventReceiverUtility.RemoveEventReceiver(list.EventReceivers, eventHandlerType, receiverType, sync);
			}
			catch(Exception ex)
			{
				s_log.Error(String.Format("Could not delete event receiver {1} to list {0}. {2}", list.Title, eventHandlerType.FullName, ex.Message), ex); 
			}
		}
		/// <summary>
		/// Remove the event receiver from the specified content type.
		/// </summary>
		/// <param name="ct"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		/// <param name="sync"></param>
		public static void RemoveEventReceiver(SPContentType ct, Type eventHandlerType, SPEventReceiverType receiverType, SPEventReceiverSynchronization sync) {
			try
			{
				EventReceiverUtility.RemoveEventReceiver(ct.EventReceivers, eventHandlerType, receiverType, sync);
			}
			catch(Exception ex)
			{
				s_log.Error(String.Format("Could not delete event receiver {1} to content type {0}. {2}", ct.Name, eventHandlerType.FullName, ex.Message), ex); 
			}
		}
		/// <summary>
		/// Remove the event receiver from the specified web.
		/// </summary>
		/// <param name="list"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		/// <param name="sync"></param>
		public static void RemoveEventReceiver(SPWeb web, Type eventHandlerType, SPEventReceiverType receiverType, SPEventReceiverSynchronization sync) {
			try
			{
				EventReceiverUtility.RemoveEventReceiver(web.EventReceivers, eventHandlerType, receiverType, sync);
			}
			catch(Exception ex)
			{
				s_log.Error(String.Format("Could not delete event receiver {1} from web {0}. {2}", web.Url, eventHandlerType.FullName, ex.Message), ex); 
			}
		}
		/// <summary>
		/// Remove the event receiver from the specified list.
		/// </summary>
		/// <param name="receivers"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		/// <param name="sync"></param>
		private static void RemoveEventReceiver(SPEventReceiverDefinitionCollection receivers, Type eventHandlerType, SPEventReceiverType receiverType, SPEventReceiverSynchronization sync) {
			try {
				Guid[] ids = EventReceiverUtility.FindEventReceiverIds(receivers, eventHandlerType, receiverType, 0, sync);
				if(ids != null && ids.Length > 0) {
					SPEventReceiverDefinition receiver;
					// Only definitions in the given synchronization mode are deleted. Ones in the
					// other mode stay.
					foreach(Guid id in ids) {
						receiver = receivers[id];
						receiver.Delete();
						if(s_log.IsDebugEnabled) {
							s_log.Debug(String.Format("Removed EventReceiver {0}, type={1} ", receiver.Name, receiver.Type));
						}
					}
				}
			}
			catch(Exception ex) {
				throw ex;
			}
		}
		#endregion
		#region Has Event Receiver
		/// <summary>
		/// Checks if the receiver is added to the specified list.
		/// </summary>
		/// <param name="list"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		/// <returns></returns>
		public static bool HasEventReceiver(SPList list, Type eventHandlerType, SPEventReceiverType receiverType) {
			bool found = false;
			try
			{
				found = EventReceiverUtility.HasEventReceiver(list.EventReceivers, eventHandlerType, receiverType);
			}
			catch(Exception ex)
			{
				s_log.Error(String.Format("Could not check event receiver {1} to list {0}. {2}", list.Title, eventHandlerType.FullName, ex.Message), ex); 
			}
			return found;
		}
		/// <summary>
		/// Checks if the receiver is added to the specified content type.
		/// </summary>
		/// <param name="ct"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		/// <returns></returns>
		public static bool HasEventReceiver(SPContentType ct, Type eventHandlerType, SPEventReceiverType receiverType) {
			bool found = false;
			try
			{
				found = EventReceiverUtility.HasEventReceiver(ct.EventReceivers, eventHandlerType, receiverType);
			}
			catch(Exception ex)
			{
				s_log.Error(String.Format("Could not check event receiver {1} to content type {0}. {2}", ct.Name, eventHandlerType.FullName, ex.Message), ex); 
			}
			return found;
		}
		/// <summary>
		/// Checks if the receiver is added to the specified web.
		/// </summary>
		/// <param name="list"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		/// <returns></returns>
		public static bool HasEventReceiver(SPWeb web, Type eventHandlerType, SPEventReceiverType receiverType) {
			bool found = false;
			try
			{
				found = EventReceiverUtility.HasEventReceiver(web.EventReceivers, eventHandlerType, receiverType);
			}
			catch(Exception ex)
			{
				s_log.Error(String.Format("Could not check event receiver {1} to content type {0}. {2}", web.Url, eventHandlerType.FullName, ex.Message), ex); 
			}
			return found;
		}
		/// <summary>
		/// Checks if the receiver is added to the specified list.
		/// </summary>
		/// <param name="receivers"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		/// <returns></returns>
		internal static bool HasEventReceiver(SPEventReceiverDefinitionCollection receivers, string eventHandlerAssembly, string eventHandlerType, SPEventReceiverType receiverType) {
			bool found = false;
			try {
				Guid[] ids = EventReceiverUtility.FindEventReceiverIds(receivers, eventHandlerAssembly, eventHandlerType, receiverType, 0);
				if(ids != null && ids.Length > 0) {
					if(s_log.IsDebugEnabled) {
						s_log.Debug(String.Format("Found {0} EventReceiver.", ids.Length));
					}
					found = true;
				}
			}
			catch(Exception) {
				// Rethrown as is, so the public wrappers log the original exception.
				throw;
			}
			return found;
		}
		/// <summary>
		/// Checks if the receiver is added to the specified list.
		/// </summary>
		/// <param name="receivers"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		/// <returns></returns>
		private static bool HasEventReceiver(SPEventReceiverDefinitionCollection receivers, Type eventHandlerType, SPEventReceiverType receiverType) {
			bool found = false;
			try {
				Guid[] ids = EventReceiverUtility.FindEventReceiverIds(receivers, eventHandlerType, receiverType, 0);
				if(ids != null && ids.Length > 0) {
					if(s_log.IsDebugEnabled) {
						s_log.Debug(String.Format("Found {0} EventReceiver.", ids.Length));
					}
					found = true;
				}
			}
			catch(Exception) {
				throw;
			}
			return found;
		}

		/// <summary>
		/// Checks if the receiver is added to the specified list.
		/// </summary>
		/// <param name="list"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		/// <param name="receiverData"></param>
		/// <returns></returns>
		public static bool HasEventReceiver(SPList list, Type eventHandlerType, SPEventReceiverType receiverType, out string receiverData) {
			bool found = false;
			try
			{
				found = EventReceiverUtility.HasEventReceiver(list.EventReceivers, eventHandlerType, receiverType, out receiverData);
			}
			catch(Exception ex)
			{
				s_log.Error(String.Format("Could not check event receiver {1} to list {0}. {2}", list.Title, eventHandlerType.FullName, ex.Message), ex); 
				// receiverData is assigned here as well, because an out parameter must be set on
				// every path out of the method.
				receiverData = null;
			}
			return found;
		}
		/// <summary>
		/// Checks if the receiver is added to the specified content type.
		/// </summary>
		/// <param name="ct"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		/// <param name="receiverData"></param>
		/// <returns></returns>
		public static bool HasEventReceiver(SPContentType ct, Type eventHandlerType, SPEventReceiverType receiverType, out string receiverData) {
			bool found = false;
			try
			{
				found = EventReceiverUtility.HasEventReceiver(ct.EventReceivers, eventHandlerType, receiverType, out receiverData);
			}
			catch(Exception ex)
			{
				s_log.Error(String.Format("Could not check event receiver {1} to content type {0}. {2}", ct.Name, eventHandlerType.FullName, ex.Message), ex); 
				receiverData = null;
			}
			return found;
		}
		/// <summary>
		/// Checks if the receiver is added to the specified list.
		/// </summary>
		/// <param name="receivers"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		/// <returns></returns>
		private static bool HasEventReceiver(SPEventReceiverDefinitionCollection receivers, Type eventHandlerType, SPEventReceiverType receiverType, out string receiverData) {
			bool found = false;
			receiverData = null;
			try {
				Guid[] ids = EventReceiverUtility.FindEventReceiverIds(receivers, eventHandlerType, receiverType, 0);
				if(ids != null && ids.Length > 0) {
					if(s_log.IsDebugEnabled) {
						s_log.Debug(String.Format("Found {0} EventReceiver.", ids.Length));
					}
					found = true;
					// With several matches, the Data of the first one is returned.
					receiverData = receivers[ids[0]].Data;
				}
			}
			catch(Exception) {
				throw;
			}
			return found;
		}
		#endregion
		#region Upgrade event receiver
		/// <summary>
		/// Upgrades all event receivers for the specified event receiver collection and event handler type. 
		/// </summary>
		/// <param name="list"></param>
		/// <param name="eventHandlerType"></param>
		public static void UpgradeEventReceiver(SPList list, Type eventHandlerType) {
			try
			{
				EventReceiverUtility.UpgradeEventReceiver(list.EventReceivers, eventHandlerType);
			}
			catch(Exception ex)
			{
				s_log.Error(String.Format("Could not upgrade event receiver {1} to list {0}. {2}", list.Title, eventHandlerType.FullName, ex.Message), ex); 
			}
		}
		/// <summary>
		/// Upgrades all event receivers for the specified event receiver collection and event handler type. 
		/// </summary>
		/// <param name="ct"></param>
		/// <param name="eventHandlerType"></param>
		public static void UpgradeEventReceiver(SPContentType ct, Type eventHandlerType) {
			try
			{
				EventReceiverUtility.UpgradeEventReceiver(ct.EventReceivers, eventHandlerType);
			}
			catch(Exception ex)
			{
				s_log.Error(String.Format("Could not upgrade event receiver {1} to content type {0}. {2}", ct.Name, eventHandlerType.FullName, ex.Message), ex); 
			}
		}
		/// <summary>
		/// Upgrades all event receivers for the specified event receiver collection and event handler type. 
		/// </summary>
		/// <param name="web"></param>
		/// <param name="eventHandlerType"></param>
		public static void UpgradeEventReceiver(SPWeb web, Type eventHandlerType) {
			try
			{
				EventReceiverUtility.UpgradeEventReceiver(web.EventReceivers, eventHandlerType);
			}
			catch(Exception ex)
			{
				s_log.Error(String.Format("Could not upgrade event receiver {1} to web {0}. {2}", web.Url, eventHandlerType.FullName, ex.Message), ex); 
			}
		}

		/// <summary>
		/// Upgrades all event receivers for the specified event receiver collection and event handler type. 
		/// </summary>
		/// <param name="list"></param>
		/// <param name="eventHandlerType"></param>
		private static void UpgradeEventReceiver(SPEventReceiverDefinitionCollection receivers, Type eventHandlerType) {
			try {
				// The cast of -1 selects all receiver types for this handler.
				Guid[] ids = EventReceiverUtility.FindEventReceiverIds(receivers, eventHandlerType, (SPEventReceiverType)(-1)/*all*/, 0);
				if(ids != null && ids.Length > 0) {
					SPEventReceiverDefinition receiver;
					bool changed;
					foreach(Guid id in ids) {
						receiver = receivers[id];
						changed = false;

						// Both assembly and class are rewritten to the given type, so receivers of
						// any version of the assembly that name this class are moved onto it.
						// Update is only called when something differs.
						if(!receiver.Assembly.Equals(eventHandlerType.Assembly.FullName)) {
							receiver.Assembly = eventHandlerType.Assembly.FullName;
							changed = true;
						}

						if(!receiver.Class.Equals(eventHandlerType.FullName)) {
							receiver.Class = eventHandlerType.FullName;
							changed = true;
						}

						if(changed) {
							receiver.Update();
							if(s_log.IsDebugEnabled) {
								s_log.Debug(String.Format("Upgrade EventReceiver {0}, type={1} ", receiver.Name, receiver.Type));
							}
						}
					}
				}
			}
			catch(Exception ex) {
				throw ex;
			}
		}
		/// <summary>
		/// Upgrades all list event receivers within web considered by the specified assembly.
		/// </summary>
		/// <param name="web"></param>
		/// <param name="eventHandlerType"></param>
		public static void UpgradeAllListEventReceivers(SPWeb web, Assembly assembly) {
			// A null predicate upgrades the receivers of every list in the web.
			EventReceiverUtility.UpgradeAllListEventReceivers(web, assembly.FullName, null);
		}
		/// <summary>
		/// Upgrades all list event receivers within web considered by the specified assembly and list predicate.
		/// </summary>
		/// <param name="web"></param>
		/// <param name="eventHandlerType"></param>
		public static void UpgradeAllListEventReceivers(SPWeb web, Assembly assembly, Predicate<SPList> listPredicate) {
			EventReceiverUtility.UpgradeAllListEventReceivers(web, assembly.FullName, listPredicate);
		}
		/// <summary>
		/// Upgrades all list event receivers within web considered by the specified assembly and list predicate.
		/// </summary>
		/// <param name="web"></param>
		/// <param name="eventHandlerType"></param>
		public static void UpgradeAllListEventReceivers(SPWeb web, string assemblyName, Predicate<SPList> listPredicate) {
			try {
                IList<Guid> listIds = new List<Guid>();
				// First pass: only the IDs of the selected lists are collected. A null predicate
				// selects every list.
				foreach(SPList list in web.Lists) {
                    if(listPredicate == null || listPredicate(list)) {
					    listIds.Add(list.ID);
                    }
                }
                SPList next;
                if(listIds != null && listIds.Count > 0) {
                    // Second pass: each list is fetched again by ID and upgraded. The upgrade
                    // therefore never runs inside the enumeration of web.Lists.
                    foreach(Guid listId in listIds) {
                        next = web.Lists[listId];
                        EventReceiverUtility.UpgradeEventReceiver(next.EventReceivers, assemblyName);
                    }
                }
			}
			catch(Exception) {
				throw;
			}
		}
		/// <summary>
		/// Upgrades event receivers within web considered by the specified assemblyName.
		/// </summary>
		/// <param name="web"></param>
		/// <param name="eventHandlerType"></param>
		public static void UpgradeWebEventReceivers(SPWeb web, string assemblyName) {
            // Rewrites every receiver on the web whose assembly matches this name in all but
            // version and culture.
            EventReceiverUtility.UpgradeEventReceiver(web.EventReceivers, assemblyName);
		}
		/// <summary>
		/// Upgrades all event receivers for the specified event receiver collection and event handler type. 
		/// SPEventReceiverDefinition method definitions get updated!
		/// </summary>
		/// <param name="list"></param>
		/// <param name="eventHandlerType"></param>
		private static void UpgradeEventReceiver(SPEventReceiverDefinitionCollection receivers, string assemblyName) {
			try {
				// Matches every receiver from any version of this assembly, whatever its class or
				// type, and rewrites only the Assembly reference. Class names stay as they are.
				Guid[] ids = EventReceiverUtility.FindEventReceiverIds(receivers, assemblyName);
				if(ids != null && ids.Length > 0) {
					SPEventReceiverDefinition receiver;
					bool changed;
					foreach(Guid id in ids) {
						receiver = receivers[id];
						changed = false;

						if(!receiver.Assembly.Equals(assemblyName)) {
							receiver.Assembly = assemblyName;
							changed = true;
						}

						if(changed) {
							receiver.Update();
							if(s_log.IsDebugEnabled) {
								s_log.Debug(String.Format("Upgrade EventReceiver {0}, type={1} ", receiver.Name, receiver.Type));
							}
						}
					}
				}
			}
			catch(Exception ex) {
				throw ex;
			}
		}
		#endregion
		#region Search and name matching
		/// <summary>
		/// Finds all event receivers with the specified name of the assembly part in the FullName property.
		/// </summary>
		private static Guid[] FindEventReceiverIds(SPEventReceiverDefinitionCollection receivers, Type eventHandlerType, SPEventReceiverType receiverType, int sequenceNumber) {
			// Delegates with the handler's assembly full name and class full name, which feed the
			// regex and the exact class comparison.
			return EventReceiverUtility.FindEventReceiverIds(receivers, eventHandlerType.Assembly.FullName, eventHandlerType.FullName, receiverType, sequenceNumber);
		}
		/// <summary>
		/// Finds all event receivers with the specified name of the assembly part in the FullName property.
		/// </summary>
		private static Guid[] FindEventReceiverIds(SPEventReceiverDefinitionCollection receivers, Type eventHandlerType, IList<SPEventReceiverType> receiverTypes, int sequenceNumber) {
			return EventReceiverUtility.FindEventReceiverIds(receivers, eventHandlerType.Assembly.FullName, eventHandlerType.FullName, receiverTypes, sequenceNumber);
		}
		/// <summary>
		/// Finds all event receivers with the specified name of the assembly part in the FullName property.
		/// </summary>
		private static Guid[] FindEventReceiverIds(SPEventReceiverDefinitionCollection receivers, string eventHandlerAssembly, string eventHandlerType, SPEventReceiverType receiverType, int sequenceNumber) {
			// Assembly matching goes through the version-agnostic regex, while the class name must
			// be equal exactly and case-sensitively.
			Regex regAssembly = EventReceiverUtility.CreateAssemblyRegex(eventHandlerAssembly);
			string strEventHandlerType = eventHandlerType;
			List<Guid> ids = new List<Guid>();
			foreach(SPEventReceiverDefinition receiver in receivers) {
				if(regAssembly.IsMatch(receiver.Assembly) && receiver.Class == strEventHandlerType) {
					// (SPEventReceiverType)(-1) is this class's sentinel for "any receiver type".
					// UpgradeEventReceiver passes it so that every type registered for the handler
					// is found.
					if(receiverType == (SPEventReceiverType)(-1) || receiver.Type == receiverType) {
						// A sequence number of zero or below means "any sequence number". Every
						// caller in this class passes 0, so lookups never filter on sequence, and
						// an existing receiver is found even after its sequence number has
						// changed.
						if(sequenceNumber <= 0 || receiver.SequenceNumber == sequenceNumber) {
							ids.Add(receiver.Id);
						}							
					}
				}
			}
			return ids.ToArray();
		}
		/// <summary>
		/// Finds all event receivers with the specified name of the assembly part in the FullName property.
		/// </summary>
		private static Guid[] FindEventReceiverIds(SPEventReceiverDefinitionCollection receivers, string eventHandlerAssembly, string eventHandlerType, IList<SPEventReceiverType> receiverTypes, int sequenceNumber) {
			Regex regAssembly = EventReceiverUtility.CreateAssemblyRegex(eventHandlerAssembly);
			string strEventHandlerType = eventHandlerType;
			List<Guid> ids = new List<Guid>();
			foreach(SPEventReceiverDefinition receiver in receivers) {
				if(regAssembly.IsMatch(receiver.Assembly) && receiver.Class == strEventHandlerType) {
					// A null type list means "all types". ParseReceiverTypes returns null for
					// empty input, so an empty type string widens this lookup to every type.
					if(receiverTypes== null || receiverTypes.Contains(receiver.Type)) {
						if(sequenceNumber <= 0 || receiver.SequenceNumber == sequenceNumber) {
							ids.Add(receiver.Id);
						}							
					}
				}
			}
			return ids.ToArray();
		}
		/// <summary>
		/// Finds all event receivers with the specified name of the assembly part in the FullName property and synchronisation mode.
		/// </summary>
		private static Guid[] FindEventReceiverIds(SPEventReceiverDefinitionCollection receivers, Type eventHandlerType, SPEventReceiverType receiverType, int sequenceNumber, SPEventReceiverSynchronization sync) {
			// As above, but with the synchronization mode added as a further filter.
			return EventReceiverUtility.FindEventReceiverIds(receivers, eventHandlerType.Assembly.FullName, eventHandlerType.FullName, receiverType, sequenceNumber, sync);
		}
		/// <summary>
		/// Finds all event receivers with the specified name of the assembly part in the FullName property and synchronisation mode.
		/// </summary>
		private static Guid[] FindEventReceiverIds(SPEventReceiverDefinitionCollection receivers, string eventHandlerAssembly, string eventHandlerType, SPEventReceiverType receiverType, int sequenceNumber, SPEventReceiverSynchronization sync) {
			Regex regAssembly = EventReceiverUtility.CreateAssemblyRegex(eventHandlerAssembly);
			string strEventHandlerType = eventHandlerType;
			List<Guid> ids = new List<Guid>();
			foreach(SPEventReceiverDefinition receiver in receivers) {
				if(regAssembly.IsMatch(receiver.Assembly) && receiver.Class == strEventHandlerType) {
					if(receiverType == (SPEventReceiverType)(-1) || receiver.Type == receiverType) {
						if(sequenceNumber <= 0 || receiver.SequenceNumber == sequenceNumber) {
							// This overload also requires the same synchronization mode. A
							// receiver for the same class and type in the other mode is not found,
							// so adding with a new mode creates a second definition next to the
							// old one instead of changing the old one.
							if(receiver.Synchronization == sync) {
								ids.Add(receiver.Id);
							}
						}							
					}
				}
			}
			return ids.ToArray();
		}
		/// <summary>
		/// Finds all remote event receivers with the specified name of the assembly part in the FullName property.
		/// </summary>
		private static Guid[] FindRemoteEventReceiverIds(SPEventReceiverDefinitionCollection receivers, string name, string url, SPEventReceiverType receiverType, int sequenceNumber) {
			List<Guid> ids = new List<Guid>();
			foreach(SPEventReceiverDefinition receiver in receivers) {
				// Name and URL are compared ordinally and case-insensitively, unlike the exact
				// comparison of class names in the assembly-based lookups. A null name or URL
				// turns that filter off.
				if(name == null || string.Equals(receiver.Name, name, StringComparison.OrdinalIgnoreCase)) {
					if(url == null || string.Equals(receiver.Url, url, StringComparison.OrdinalIgnoreCase)) {
						if(receiverType == (SPEventReceiverType)(-1) || receiver.Type == receiverType) {
							if(sequenceNumber <= 0 || receiver.SequenceNumber == sequenceNumber) {
								ids.Add(receiver.Id);
							}							
						}
					}
				}
			}
			return ids.ToArray();
		}
		/// <summary>
		/// Finds all remote event receivers with the specified name of the assembly part in the FullName property.
		/// </summary>
		private static Guid[] FindRemoteEventReceiverIds(SPEventReceiverDefinitionCollection receivers, string name, string url, IList<SPEventReceiverType> receiverTypes, int sequenceNumber) {
			List<Guid> ids = new List<Guid>();
			foreach(SPEventReceiverDefinition receiver in receivers) {
				if(name == null || string.Equals(receiver.Name, name, StringComparison.OrdinalIgnoreCase)) {
					if(url == null || string.Equals(receiver.Url, url, StringComparison.OrdinalIgnoreCase)) {
						if(receiverTypes== null || receiverTypes.Contains(receiver.Type)) {
							if(sequenceNumber <= 0 || receiver.SequenceNumber == sequenceNumber) {
								ids.Add(receiver.Id);
							}							
						}
					}
				}
			}
			return ids.ToArray();
		}
		/// <summary>
		/// Finds all event receivers with the specified name of the assembly part in the FullName property.
		/// </summary>
		private static Guid[] FindEventReceiverIds(SPEventReceiverDefinitionCollection receivers, string eventHandlerAssembly) {
			Regex regAssembly = EventReceiverUtility.CreateAssemblyRegex(eventHandlerAssembly);
			List<Guid> ids = new List<Guid>();
			foreach(SPEventReceiverDefinition receiver in receivers) {
				// Only the assembly is compared here. Class and type are not.
				if(regAssembly.IsMatch(receiver.Assembly)) {
					ids.Add(receiver.Id);
				}
			}
			return ids.ToArray();
		}
		
		/// <summary>
		/// Determines whether the specified assemblies are matching. If the assemblyFullNameToCompare is partial matched (mask asterisk) with assembly,
		/// this method returns true else false.
		/// </summary>
		/// <param name="assembly">the assembly to match</param>
		/// <param name="assemblyFullNameToCompare">the assembly full name to compare, partial matching is done such that this string could represent a mask as well (e.g. asterisk)</param>
		/// <returns><c>true</c> if both assemblies are matching; otherwise, <c>false</c>.</returns>
		public static bool IsAssemblyMatch(Assembly assembly, string assemblyFullNameToCompare) {
			Regex regAssembly = EventReceiverUtility.CreateAssemblyRegex(assembly);
			// The first argument supplies the pattern, and the second is tested against it, so the
			// order matters.
			return regAssembly.IsMatch(assemblyFullNameToCompare);
		}
		/// <summary>
		/// Determines whether the specified assemblies are matching. If the assemblyFullNameToCompare is partial matched (mask asterisk) with assemblyFullName,
		/// this method returns true else false.
		/// </summary>
		/// <param name="assemblyFullName">the assembly name to match</param>
		/// <param name="assemblyFullNameToCompare">the assembly full name to compare, partial matching is done such that this string could represent a mask as well (e.g. asterisk)</param>
		/// <returns><c>true</c> if both assemblies are matching; otherwise, <c>false</c>.</returns>
		public static bool IsAssemblyMatch(string assemblyFullName, string assemblyFullNameToCompare) {
			Regex regAssembly = EventReceiverUtility.CreateAssemblyRegex(assemblyFullName);
			return regAssembly.IsMatch(assemblyFullNameToCompare);
		}
		/// <summary>
		/// Creates a Regex to compare an externally provided assembly FullName string e.g. at runtime.
		/// </summary>
		/// <param name="assembly">The assembly.</param>
		/// <returns></returns>
		private static Regex CreateAssemblyRegex(Assembly assembly) {
			return CreateAssemblyRegex(assembly.FullName);
		}
		/// <summary>
		/// Creates a Regex to compare an externally provided assembly FullName string e.g. at runtime.
		/// </summary>
		/// <param name="assemblyFullName">The assembly Full name.</param>
		/// <returns></returns>
		private static Regex CreateAssemblyRegex(string assemblyFullName) {
			// A full name without a comma or token is used as is. What these helpers return in
			// that case decides the pattern.
			string assemblyName = StringUtility.SubstringBefore(assemblyFullName, ",");
			string assemblyPublicKeyToken = StringUtility.SubstringAfter(assemblyFullName, "PublicKeyToken=");
			string regstr = string.Format(@"^{0},.*,[ ]*PublicKeyToken={1}$", Regex.Escape(assemblyName), Regex.Escape(assemblyPublicKeyToken));
			Regex regAssembly = null;
			try {
				regAssembly = new Regex(regstr, RegexOptions.IgnoreCase);
			}
			catch(Exception ex) {
				// A pattern that cannot be built is reported as ArgumentException naming the
				// assembly.
				throw new ArgumentException(string.Format("Could not create a regex for assembly {0}.", assemblyFullName), ex);
			}
			return regAssembly;
		}
		#endregion
		
		/// <summary>
		/// Provides the content type id from the item event properties as it is null sometimes e.g. on ItemAdded events.
		/// If no content type could be retrieved Guid.empty is returned.
		/// This is a workaround !!!
		/// </summary>
		/// <param name="properties">properties of the event</param>
		/// <returns>the content type id</returns>
		public static SPContentTypeId GetContentTypeId(SPItemEventProperties properties) {
			// determine content type id
			if(properties.EventType == SPEventReceiverType.ItemDeleting || properties.EventType == SPEventReceiverType.ItemFileMoving) {
				// For these events the item still exists and carries its content type, so it is
				// read from ListItem rather than from AfterProperties.
				return properties.ListItem.ContentTypeId;
			} //end if
			// For other events the id is taken from AfterProperties. Per the summary, the fallback
			// for a missing or invalid value is left to ContentTypeUtility.
			return ContentTypeUtility.TryGetContentTypeId((string)properties.AfterProperties["ContentTypeId"]);
		}
		/// <summary>
		/// Provides the file system object type from the item event properties (available for list and library) as it is null sometimes e.g. on ItemAdded events.
		/// This is a workaround !!!
		/// </summary>
		/// <param name="properties">properties of the event</param>
		/// <returns>the file system object type</returns>
		public static SPFileSystemObjectType GetFileSystemObjectType(SPItemEventProperties properties) {
			// determine file system object type
			if(properties.EventType == SPEventReceiverType.ItemAdding || properties.EventType == SPEventReceiverType.ItemFileMoving) {
				// On ItemAdding and ItemFileMoving the type comes from AfterProperties. For other
				// events it is read from ListItem.
				object fsotype = properties.AfterProperties[s_fileSystemObjectTypePropertyName];
				string strfsotype = fsotype as string;
				// A missing or empty value is treated as a file.
				if(string.IsNullOrEmpty(strfsotype)) {
					return SPFileSystemObjectType.File;
				}
				// Parsing ignores case. A name that is not a member of SPFileSystemObjectType
				// makes Enum.Parse throw, and this method does not catch that.
				return (SPFileSystemObjectType)Enum.Parse(typeof(SPFileSystemObjectType), strfsotype, true);
			} //end if
			return properties.ListItem.FileSystemObjectType;
		}
		/// <summary>
		/// Provides a dictionary of the item event properties before values.
		/// </summary>
		/// <param name="properties">properties of the event</param>
		/// <returns>dictionary of item event properties before values</returns>
		public static IDictionary GetBeforePropertiesDictionary(SPItemEventProperties properties) {
			// Wraps BeforeProperties for read access by string key.
			return new EventReceiverUtility.PropertyDictionary(properties.BeforeProperties);
		}
		/// <summary>
		/// Provides a dictionary of the item event properties after values.
		/// </summary>
		/// <param name="properties">properties of the event</param>
		/// <returns>dictionary of item event properties after values</returns>
		public static IDictionary GetAfterPropertiesDictionary(SPItemEventProperties properties) {
			// Wraps AfterProperties for read access by string key.
			return new EventReceiverUtility.PropertyDictionary(properties.AfterProperties);
		}
		#region Get fields
		
		/// <summary>
		/// Provides the item fields values that have changed from before and/or after the update event.
		/// Works only on item related events.
		/// </summary>
		/// <param name="properties"></param>
		/// <returns></returns>
		public static EventReceiverUtility.FieldChanges GetItemFieldChanges(SPItemEventProperties properties) {
			// Only ItemAdded and ItemUpdated are handled. Every other event type throws
			// ArgumentException.
			switch(properties.EventType) {
				case SPEventReceiverType.ItemAdded:
				case SPEventReceiverType.ItemUpdated:
					SPListItem item = properties.ListItem;
					return EventReceiverUtility.GetChangedItemPropertiesInternal(item, properties.BeforeProperties, true);
				default:
					throw new ArgumentException(string.Format("Event receiver type {0} unknown / handling not implemented", properties.EventType.ToString()));
			}
		}
		/// <summary>
		/// Provides the property name from the event properties for the specified field id.
		/// </summary>
		/// <param name="properties">Event properties</param>
		/// <param name="fieldId">field id</param>
		/// <returns>the property name</returns>
		private static string GetPropertyName(SPItemEventProperties properties, Guid fieldId)  {
			// Null is the result when there is no list item, when the id is not among its fields,
			// or when the lookup throws.
			string fieldInternalName = null;
			try {
				SPField field = null;
				SPListItem item = properties.ListItem;
				if(item != null) {
					field = item.Fields[fieldId];
				}
				if(field != null) {
					fieldInternalName = field.InternalName;
				}
			}
			catch(Exception ex) {
				if(s_log.IsErrorEnabled) { s_log.Error("Exception in HasBeforeValue.", ex); } // print an error if there is one
				return fieldInternalName;
			}
			return fieldInternalName;
		}
		/// <summary>
		/// Provides the property field object from the event properties for the specified field name. Throws an exception if the field is not found on the list item!
		/// This method looks for the item in ListItem property of the SPItemEventProperties event properties.
		/// </summary>
		/// <param name="properties">Event properties</param>
		/// <param name="fieldName">name of the field</param>
		/// <returns>the field or null</returns>
		public static SPField GetPropertyField(SPItemEventProperties properties, string fieldName) {
			SPField field = null;
			try {
				SPListItem item = properties.ListItem;
				if(item != null) {
					field = ItemUtility.GetField(item, fieldName);
				}
				else {
					// Thrown inside the try and caught just below, so a missing item ends in a
					// logged error and a null return, not an exception to the caller.
					throw new ApplicationException(string.Format("No field {0} found (no item in event).", fieldName));
				}
			}
			catch(Exception ex) {
				if(s_log.IsErrorEnabled) { s_log.Error(string.Format("Failed to get property field {0}.", fieldName), ex); } // print an error if there is one
			}
			return field;
		}
		/// <summary>
		/// Provides the property name from the event properties for the specified field name.
		/// </summary>
		/// <param name="properties">Event properties</param>
		/// <param name="fieldName">name of the field</param>
		/// <returns>the field</returns>
		public static string GetPropertyName(SPItemEventProperties properties, string fieldName) {
			// Starts from the given name, so the caller gets its own name back when the item or
			// field cannot be resolved.
			string fieldInternalName = fieldName;
			try {
				SPField field = null;
				SPListItem item = properties.ListItem;
				if(item != null) {
					field = ItemUtility.GetField(item, fieldName);
				}
				if(field != null) {
					fieldInternalName = field.InternalName;
				}
			}
			catch(Exception ex) {
				if(s_log.IsErrorEnabled) { s_log.Error("Exception in HasBeforeValue.", ex); } // print an error if there is one
				return fieldInternalName;
			}
			return fieldInternalName;
		}

		/// <summary>
		/// Provides the property value (before value) from the event properties for the specified field name.
		/// In the case of async event properties a workaround is implemented where the properties before
		/// doesnt't contain the field property.
		/// </summary>
		/// <param name="properties">Event properties</param>
		/// <param name="fieldName">name of the field</param>
		/// <returns>the property value</returns>
		public static object GetPropertyValueBefore(SPItemEventProperties properties, string fieldName) {
			object fieldValue = null;
			try {
				SPField field = EventReceiverUtility.GetPropertyField(properties, fieldName);
				SPList list = null;
				SPListItem item = properties.ListItem;
				bool isBeforPropertiesValid = true;
				// Fix because the 'before properties' will be NULL or an empty collection in case of
				// event receivers running as 'Asyncrounous' mode.
				// This fix is not correct for some libraries that have a 
				// before properties collection of size 1. Therefore it is only executed
				// when not an item adding event and not on a document library.
				if(properties.EventType != SPEventReceiverType.ItemAdding && item != null) {
					list = item.ParentList;
					if (list.BaseType != SPBaseType.DocumentLibrary)
					{
						if(s_log.IsDebugEnabled) {
							s_log.Debug(string.Format("Getting stored values from item {0} as workaround.", item.ID));
						}
						isBeforPropertiesValid = false;
					}					
				}
				if(isBeforPropertiesValid && properties.BeforeProperties != null) {
					fieldValue = properties.BeforeProperties[field.InternalName];
					if(fieldValue != null) {
						// Before-values arrive as raw strings and are converted to the field's
						// typed value. An absent key stays null and is not converted.
						fieldValue = field.GetFieldValue((string)fieldValue);
					}
				}
				else if(item != null) {
					// The stored item value serves as the "before" value here. This is also the
					// path taken when BeforeProperties is null.
					fieldValue = item[field.Id];
				}
			}
			catch(Exception ex) {
				if(s_log.IsErrorEnabled) { s_log.Error("Exception in GetPropertyBefore.", ex); } // print an error if there is one
				// Any failure while reading the value is logged, and this boolean is returned in
				// place of a field value.
				return false;
			}
			return fieldValue;
		}
		/// <summary>
		/// Provides the property value (after value) from the event properties for the specified field name.
		/// </summary>
		/// <param name="properties">Event properties</param>
		/// <param name="fieldName">name of the field</param>
		/// <returns>the property value</returns>
		public static object GetPropertyValueAfter(SPItemEventProperties properties, string fieldName) {
			object fieldValue = null;
			try {
				SPField field = EventReceiverUtility.GetPropertyField(properties, fieldName);
				if(properties.AfterProperties != null) {
					// After-values are looked up by internal name and converted from their string
					// form. The stored item value is used only when AfterProperties itself is
					// null.
					fieldValue = properties.AfterProperties[field.InternalName];
					if(fieldValue != null) {
						fieldValue = field.GetFieldValue((string)fieldValue);
					}
				}
				else {
					fieldValue = properties.ListItem[field.Id];
				}
			}
			catch(Exception ex) {
				if(s_log.IsErrorEnabled) { s_log.Error("Exception in GetPropertyBefore.", ex); } // print an error if there is one
				return fieldValue;
			}
			return fieldValue;
		}
		
		/// <summary>
		/// Determines quickly if a field has changed (has a before value) in the list event properties.
		/// Works only on item related events.
		/// </summary>
		/// <param name="properties"></param>
		/// <param name="fieldName"></param>
		/// <returns></returns>
		public static bool HasItemFieldChanged(SPItemEventProperties properties, string fieldName) {
			// As with GetItemFieldChanges, only ItemAdded and ItemUpdated are accepted.
			switch(properties.EventType) {
				case SPEventReceiverType.ItemAdded:
				case SPEventReceiverType.ItemUpdated:
					SPListItem item = properties.ListItem;
					// The field is resolved through the item's field collection by the given name.
					SPField field = item.Fields[fieldName];
					return EventReceiverUtility.HasItemFieldChanged(item, field, properties.BeforeProperties);
				default:
					throw new ArgumentException(string.Format("Event receiver type {0} unknown / handling not implemented", properties.EventType.ToString()));
			}
		}
		/// <summary>
		/// Determines quickly if a field has changed (has a before value) in the list event properties.
		/// Works only on item related events.
		/// </summary>
		/// <param name="properties"></param>
		/// <param name="fieldName"></param>
		/// <returns></returns>
		public static bool HasItemFieldChanged(SPItemEventProperties properties, SPField field) {
			switch(properties.EventType) {
				case SPEventReceiverType.ItemAdded:
				case SPEventReceiverType.ItemUpdated:
					SPListItem item = properties.ListItem;
					return EventReceiverUtility.HasItemFieldChanged(item, field, properties.BeforeProperties);
				default:
					throw new ArgumentException(string.Format("Event receiver type {0} unknown / handling not implemented", properties.EventType.ToString()));
			}
		}

		/// <summary>
		/// Determines quickly if a field has changed (has a before value).
		/// </summary>
		/// <param name="item"></param>
		/// <param name="field"></param>
		/// <param name="other"></param>
		/// <returns></returns>
		private static bool HasItemFieldChanged(SPListItem item, SPField field, SPItemEventDataCollection other) {
			try {
				if(string.IsNullOrEmpty(field.InternalName)) {
					throw new ApplicationException("Field's title is empty");
				}
				object valueBefore = other[field.InternalName];
				// A field missing from the before collection counts as unchanged.
				// GetChangedItemPropertiesInternal relies on this to skip fields that the event
				// did not carry.
				if(valueBefore == null) {
					if(s_log.IsDebugEnabled) { s_log.Debug(string.Format("IsChanged: 'Other' valueset has no field with internalName \"{0}\"", field.InternalName)); }
					return false;
				}

                string strvalueBefore = valueBefore.ToString();
				string strvalueAfter = Convert.ToString(item[field.Id]);
				// Lookup fields are compared by LookupId only. "3;#Alpha" and "3;#Beta" both give
				// id 3 and count as unchanged, so a change of display text alone is not reported.
				if(field is SPFieldLookup) {
					int lookupIdBefore = ((SPFieldLookupValue)field.GetFieldValue(strvalueBefore)).LookupId;
					int lookupIdAfter  = ((SPFieldLookupValue)field.GetFieldValue(strvalueAfter )).LookupId;
					return (lookupIdBefore != lookupIdAfter);
				}
				// Other fields are compared as strings ignoring case, so "Yes" and "yes" count as
				// unchanged.
				return (! strvalueBefore.ToLower().Equals(strvalueAfter.ToLower()));
			}
			catch(Exception ex) {
				// Any exception, including an empty internal name or a failed lookup cast, is
				// logged and reported as "not changed".
				if(s_log.IsErrorEnabled) { s_log.Error("Exception in HasBeforeValue.", ex); } // print an error if there is one
				return false;
			}
		}
		/// <summary>
		/// Collects the changed field items comparing before and after values.
		/// </summary>
		/// <param name="item"></param>
		/// <param name="other"></param>
		/// <param name="isBefore"></param>
		/// <returns></returns>
		private static EventReceiverUtility.FieldChanges GetChangedItemPropertiesInternal(SPListItem item, SPItemEventDataCollection other, bool isBefore) {
			EventReceiverUtility.FieldChanges ret = new EventReceiverUtility.FieldChanges();
			// Every field of the item is checked, so the result lists only fields whose
			// before-value was present and differs.
			foreach(SPField field in item.Fields) {
				if(EventReceiverUtility.HasItemFieldChanged(item, field, other)) {
					if(!isBefore) {
						// FieldChange takes (field, before, after). The isBefore flag says which
						// side 'other' holds, so the item value is passed as "after" when 'other'
						// holds before-values. The only caller in this class passes true.
						ret.Add(new EventReceiverUtility.FieldChange(field, Convert.ToString(item[field.Id]), other[field.InternalName].ToString()));
					}
					else {
						ret.Add(new EventReceiverUtility.FieldChange(field, other[field.InternalName].ToString(), Convert.ToString(item[field.Id])));
					}
				}
			}
			return ret;
		}
		#endregion
		#region SPEventReceiverType parse
        public static IList<SPEventReceiverType> ParseReceiverTypes(string receiverTypeNames) {
            // Null or empty input yields null, not an empty list.
            if (String.IsNullOrEmpty(receiverTypeNames)) {
                return null;
            }
            // Names may be separated by commas or semicolons. Empty entries such as in
            // "ItemAdded,,ItemUpdated" are dropped.
            string[] names = receiverTypeNames.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries);
            return ParseReceiverTypes(names);
        }
        public static IList<SPEventReceiverType> ParseReceiverTypes(IList<string> receiverTypeNames) {
            if (receiverTypeNames == null || receiverTypeNames.Count == 0) {
                return null;
            }
            IList<SPEventReceiverType> result = new List<SPEventReceiverType>();            
            SPEventReceiverType type;
            foreach (string receiverTypeName in receiverTypeNames) {
                if (!String.IsNullOrEmpty(receiverTypeName)) {
                    try {
                        // Names are parsed ignoring case. A name that does not parse is skipped
                        // silently, so "itemadded;Bogus" gives only ItemAdded.
                        type = (SPEventReceiverType)Enum.Parse(typeof(SPEventReceiverType), receiverTypeName, true);
                        result.Add(type);
                    }
                    catch (Exception) { }
                }
            }
            // The list may be empty when no name parsed, which differs from the null returned for
            // empty input.
            return result;
        }
        #endregion
        #region Helper static methods
        /// <summary>
        /// True as soon as any type occurs in both lists. An empty 'types' list gives false.
        /// </summary>
        internal static bool ContainsReceiverType(IList<SPEventReceiverType> types, IList<SPEventReceiverType> matchingtypes) {
            foreach(SPEventReceiverType type in types) {
                if(matchingtypes.Contains(type)) {
                    return true;
                }
            }
            return false;
        }
        #endregion
        #region Site level
		/// <summary>
		/// Add specific of MS SharePoint Listserver (WSS 2) / MS Portalserver 2003 event receiver to SPWeb. If the event receiver already exists, the event receiver 
		/// is updated.
		/// </summary>
		/// <param name="site">site object</param>
		/// <param name="eventHandlerType">fully qualified class name of event receiver implementation</param>
		/// <param name="receiverType">event receiver type</param>
		/// <param name="sequenceNumber">order of execution (sequence number)</param>
		/// <param name="data">data provided e.g. to event receiver constructor with one argument</param>
		public static void AddEventReceiver(SPSite site, Type eventHandlerType, SPEventReceiverType receiverType, int sequenceNumber, string data) {
			try {
				EventReceiverUtility.AddEventReceiver(site.EventReceivers, eventHandlerType, receiverType, sequenceNumber, data);
			}
			catch(Exception ex) {
				s_log.Error(String.Format("Could not add event receiver {1} to site {0}. {2}", site.Url, eventHandlerType.FullName, ex.Message), ex);
			}
		}
		/// <summary>
		/// Add specific of MS SharePoint Listserver (WSS 2) / MS Portalserver 2003 event receiver to SPWeb. If the event receiver already exists, the event receiver 
		/// is updated.
		/// </summary>
		/// <param name="site">site object</param>
		/// <param name="eventHandlerType">fully qualified class name of event receiver implementation</param>
		/// <param name="receiverType">event receiver type</param>
		/// <param name="sequenceNumber">order of execution (sequence number)</param>
		/// <param name="data">data provided e.g. to event receiver constructor with one argument</param>
		/// <param name="sync">event receiver synchronization mode</param>
		public static void AddEventReceiver(SPSite site, Type eventHandlerType, SPEventReceiverType receiverType, int sequenceNumber, string data, SPEventReceiverSynchronization sync) {
			try {
				EventReceiverUtility.AddEventReceiver(site.EventReceivers, null, eventHandlerType, receiverType, sequenceNumber, data, sync);
			}
			catch(Exception ex) {
				// Site-level definitions use the same collection logic as webs and lists.
				s_log.Error(String.Format("Could not add event receiver {1} to web {0}. {2}", site.Url, eventHandlerType.FullName, ex.Message), ex);
			}
		}
		/// <summary>
		/// Add specific of MS SharePoint Listserver (WSS 2) / MS Portalserver 2003 event receiver to SPWeb. If the event receiver already exists, the event receiver 
		/// is updated.
		/// </summary>
		/// <param name="site">site object</param>
		/// <param name="name">name of the event receiver definition</param>
		/// <param name="eventHandlerType">fully qualified class name of event receiver implementation</param>
		/// <param name="receiverType">event receiver type</param>
		/// <param name="sequenceNumber">order of execution (sequence number)</param>
		/// <param name="data">data provided e.g. to event receiver constructor with one argument</param>
		/// <param name="sync">event receiver synchronization mode</param>
		public static void AddEventReceiver(SPSite site, string name, Type eventHandlerType, SPEventReceiverType receiverType, int sequenceNumber, string data, SPEventReceiverSynchronization sync) {
			try {
				EventReceiverUtility.AddEventReceiver(site.EventReceivers, name, eventHandlerType, receiverType, sequenceNumber, data, sync);
			}
			catch(Exception ex) {
				s_log.Error(String.Format("Could not add event receiver {1} to web {0}. {2}", site.Url, eventHandlerType.FullName, ex.Message), ex);
			}
		}

		/// <summary>
		/// Remove the event receiver from the specified site.
		/// </summary>
		/// <param name="site"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		public static void RemoveEventReceiver(SPSite site, Type eventHandlerType, SPEventReceiverType receiverType) {
			try {
				// Removes every definition of this class and type at site level, in either
				// synchronization mode.
				EventReceiverUtility.RemoveEventReceiver(site.EventReceivers, eventHandlerType, receiverType);
			}
			catch(Exception ex) {
				s_log.Error(String.Format("Could not delete event receiver {1} from site {0}. {2}", site.Url, eventHandlerType.FullName, ex.Message), ex);
			}
		}

		/// <summary>
		/// Upgrades all event receivers for the specified event receiver collection and event handler type. 
		/// </summary>
		/// <param name="site"></param>
		/// <param name="eventHandlerType"></param>
		public static void UpgradeEventReceiver(SPSite site, Type eventHandlerType) {
			try {
				// Moves site-level receivers of any version of the handler's assembly onto the
				// given type.
				EventReceiverUtility.UpgradeEventReceiver(site.EventReceivers, eventHandlerType);
			}
			catch(Exception ex) {
				s_log.Error(String.Format("Could not upgrade event receiver {1} to site {0}. {2}", site.Url, eventHandlerType.FullName, ex.Message), ex);
			}
		}

		/// <summary>
		/// Checks if the receiver is added to the specified site.
		/// </summary>
		/// <param name="ct"></param>
		/// <param name="eventHandlerType"></param>
		/// <param name="receiverType"></param>
		/// <returns></returns>
		public static bool HasEventReceiver(SPSite site, Type eventHandlerType, SPEventReceiverType receiverType) {
			bool found = false;
			try {
				// The site-level check ignores synchronization mode and sequence number.
				found = EventReceiverUtility.HasEventReceiver(site.EventReceivers, eventHandlerType, receiverType);
			}
			catch(Exception ex) {
				s_log.Error(String.Format("Could not check event receiver {1} to site {0}. {2}", site.Url, eventHandlerType.FullName, ex.Message), ex);
			}
			return found;
		}
        #endregion

        #region private static members
        /// <summary>
        /// Shared logger. All debug output above is guarded by IsDebugEnabled, so the format
        /// strings are only built when debug logging is on.
        /// </summary>
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(EventReceiverUtility));
		/// <summary>
		/// Key of the file system object type in AfterProperties.
		/// </summary>
		private static string s_fileSystemObjectTypePropertyName = "FileSystemObjectType";
        /// <summary>
        /// Separators accepted by ParseReceiverTypes.
        /// </summary>
        private static readonly char[] ListSeparators = new char[] { ',', ';' };
        #endregion
        #region PropertyDictionary
        /// <summary>
		/// Implements IDictionary over the except after the event receiver SPItemEventDataCollection.
		/// </summary>
		public sealed class PropertyDictionary : IDictionary	{
			/// <summary>
			/// Holds the collection passed in, so every lookup reads it directly.
			/// </summary>
			private SPItemEventDataCollection m_properties;
			
			internal PropertyDictionary(SPItemEventDataCollection properties)
			{
				m_properties = properties;
			}
			public void Add(object key, object value) {
				throw new Exception("The method or operation is not implemented.");
			}
			public void Clear() {
				throw new Exception("The method or operation is not implemented.");
			}
			public bool Contains(object key) {
				// A key whose value is null counts as absent.
				return m_properties[key.ToString()] != null;
			}
			public IDictionaryEnumerator GetEnumerator() {
				throw new Exception("The method or operation is not implemented.");
			}
			public bool IsFixedSize {
				get { return true; }
			}
			public bool IsReadOnly {
				get { return true; }
			}
			public ICollection Keys {
				get { throw new Exception("The method or operation is not implemented."); }
			}
			public void Remove(object key) {
				throw new Exception("The method or operation is not implemented.");
			}
			public ICollection Values {
				get { throw new Exception("The method or operation is not implemented."); }
			}
			public object this[object key] {
				// Keys are converted to strings, so any object whose ToString gives the property
				// name works as a key.
				get { return m_properties[key.ToString()]; }
				set { throw new Exception("The method or operation is not implemented.");}
			}
			public void CopyTo(Array array, int index) {
				throw new Exception("The method or operation is not implemented.");
			}
			public int Count {
				get { throw new Exception("The method or operation is not implemented."); }
			}
			public bool IsSynchronized {
				get { throw new Exception("The method or operation is not implemented."); }
			}
			public object SyncRoot {
				get { throw new Exception("The method or operation is not implemented."); }
			}
			/// <summary>
			/// The non-generic enumerator is the wrapped collection's own.
			/// </summary>
			IEnumerator IEnumerable.GetEnumerator() {
				return m_properties.GetEnumerator();
			}
			public override string ToString()
			{
				StringBuilder sb = new StringBuilder();
				// Writes each entry as "key=value;", for example "Title=Report;Status=Open;".
				foreach(System.Collections.DictionaryEntry entry in m_properties) {
					sb.Append(entry.Key);
					sb.Append("=");
					sb.Append(entry.Value);
					sb.Append(";");
				}
				return sb.ToString();
			}
		}
		#endregion
		#region FieldChanges
		/// <summary>
		/// A list of changes with extra lookups by title or field id.
		/// </summary>
		public sealed class FieldChanges : List<FieldChange> {
			public FieldChange this[string name] {
				get {
					return Find(delegate(EventReceiverUtility.FieldChange target) {
						// Matched by display title, not by internal name. When nothing matches,
						// List.Find returns default(FieldChange), whose Field is null.
						return target.Field.Title == name;
					});
				}
			}
			public FieldChange this[Guid id] {
				get {
					return Find(delegate(EventReceiverUtility.FieldChange target) {
						// Matched by field id. If there is no match, the default struct is
						// returned, with a null Field.
						return target.Field.Id == id;
					});
				}
			}
			public override string ToString() {
				StringBuilder sb = new StringBuilder();
				foreach(EventReceiverUtility.FieldChange entry in this) {
					// Each change is written as "Title:before->after;", for example
					// "Status:Open->Closed;".
					sb.Append(entry.Field.Title);
					sb.Append(":");
					sb.Append(entry.ValueBefore);
					sb.Append("->");
					sb.Append(entry.ValueAfter);
					sb.Append(";");
				}
				return sb.ToString();
			}
		}
		/// <summary>
		/// An immutable pair of string values for one field. The default value has a null Field,
		/// which is how "not found" shows from the indexers.
		/// </summary>
		public struct FieldChange	{
			public readonly SPField Field;
			public readonly string	ValueBefore;
			public readonly string	ValueAfter;

			/// <summary>
			/// The argument order is field, before, after, and GetChangedItemPropertiesInternal
			/// relies on it.
			/// </summary>
			internal FieldChange(SPField field, string before, string after) {
				this.Field		= field;
				this.ValueBefore	= before;
				this.ValueAfter		= after;
			}
		}
		#endregion
    }

	#endregion

}
