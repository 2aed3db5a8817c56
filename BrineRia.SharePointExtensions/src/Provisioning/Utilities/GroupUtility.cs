/*
 * Static helpers for SharePoint groups during provisioning. They add or remove a user after
 * checking membership by user ID, and find a group by ID, by name, or by an owner, member or
 * visitor keyword. They also keep a group's ID in a web's property bag. StoreGroupId writes the ID
 * as decimal text under a property key, and GetGroupId and GetAssociatedGroup read it back through
 * GetPropertyAsInt and GetGroupById, so a group stored under a key can later be found by that key.
 * Failed lookups are caught and give null, and the AssociatedGroups helpers match entries by group
 * ID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
	internal sealed class GroupUtility
	{
		/// <summary>
		/// Shared logger; skipped steps and failed lookups are reported here instead of being
		/// thrown.
		/// </summary>
		private static readonly ILog s_log = LogFactory.GetLogger(typeof(GroupUtility));

		#region AddUserToGroup
		/// <summary>
		/// Add user to group
		/// </summary>
		/// <param name="group"></param>
		/// <param name="user"></param>
		/// <returns></returns>
		public static bool AddUserToGroup(SPGroup group, SPUser user)
		{
			// Null input is logged as a warning and returns false, the same result as for a user
			// already in the group, so the return value alone does not tell the two apart.
			if (group == null)
			{
				s_log.Warn(String.Format("Group not set."));
				return false;
			}

			if (user == null)
			{
				s_log.Warn(String.Format("User not set."));
				return false;
			}

			bool exist = false;
			bool add = false;

			SPUserCollection users = group.Users;

			//Check if user is member of group
			foreach (SPUser u in users)
			{
				// Membership is decided by comparing IDs, not references, so a user object fetched
				// elsewhere still matches its entry in the group.
				if (u.ID.Equals(user.ID))
				{
					exist = true;
					break;
				}
			}

			//Add user to group
			if (!exist)
			{
				group.AddUser(user);
				add = true;

				s_log.Info(String.Format("The user '{0}' added successfully to the group '{1}' in the web '{2}'.", user.Name, group.Name, group.ParentWeb.ServerRelativeUrl));
			}
			else
			{
				s_log.Info(String.Format("The user '{0}' already exist in the group '{1}' in the web '{2}'.", user.Name, group.Name, group.ParentWeb.ServerRelativeUrl));
			}

			// True only when AddUser was called; an existing member gives false.
			return add;
		}
		#endregion

		#region RemoveUserFromGroup
		/// <summary>
		/// Remove user from group
		/// </summary>
		/// <param name="group"></param>
		/// <param name="user"></param>
		public static bool RemoveUserFromGroup(SPGroup group, SPUser user)
		{
			// Unlike AddUserToGroup, null input returns false without logging.
			if (group == null)
			{
				return false;
			}

			if (user == null)
			{
				return false;
			}

			bool exist = false;

			SPUserCollection users = group.Users;

			//Check if user is member of group
			foreach (SPUser u in users)
			{
				if (u.ID.Equals(user.ID))
				{
					// The entry from the group's own collection is removed, and the loop breaks at
					// once so enumeration does not continue over a collection that has just
					// changed.
					group.RemoveUser(u);
					exist = true;
					break;
				}
			}

			if (exist)
			{
				s_log.Info(String.Format("The user '{0}' has been successfully removed from the group '{1}' in the web '{2}'.", user.Name, group.Name, group.ParentWeb.ServerRelativeUrl));
			}
			else
			{
				s_log.Info(String.Format("The user has been not removed. The user '{0}' does not already exist in the group '{1}' in the web '{2}'.", user.Name, group.Name, group.ParentWeb.ServerRelativeUrl));
			}

			// True only when a matching user was found and removed.
			return exist;
		}
		#endregion

		#region GetGroupId
		internal static int? GetGroupId(SPGroup group)
		{
			return group == null ? null : (int?)(group.ID);
		}
		/// <summary>
		/// Reads the group ID kept in the web property bag under the given key, e.g. "42" gives 42,
		/// while a missing, empty or non-numeric value such as "abc" gives null.
		/// </summary>
		internal static int? GetGroupId(SPWeb web, string groupProperty)
		{
			string groupProp = web.Properties[groupProperty];
			return GetPropertyAsInt(groupProp);
		}
		#endregion

		#region GetGroupById

		/// <summary>
		/// A null ID gives null without a lookup; when GetByID throws, e.g. for an ID with no group
		/// in the site collection, a warning is logged and null is returned.
		/// </summary>
		internal static SPGroup GetGroupById(SPWeb web, int? groupId)
		{
			if (!groupId.HasValue) return null;

			SPGroup group = null;
			try
			{
				group = web.SiteGroups.GetByID(groupId.Value);
			}
			catch (Exception)
			{
				s_log.Warn(String.Format("Group with id {0} not found", groupId));
			}
			return group;
		}
		#endregion

		#region GetGroupByName

		/// <summary>
		/// A null or empty name returns null without a lookup; quiet suppresses the info message
		/// when no group has that name, and null is returned either way.
		/// </summary>
		internal static SPGroup GetGroupByName(SPWeb web, string groupName, bool quiet= false)
		{
			if (String.IsNullOrEmpty(groupName)) return null;

			SPGroup group = null;
			try
			{
				group = web.SiteGroups.GetByName(groupName);
			}
			catch (Exception)
			{
				if (!quiet && s_log.IsInfoEnabled)
					s_log.Info(String.Format("Group with name '{0}' not found in sharepoint web '{1}'.", groupName, web.Url));
			}
			return group;
		}
		#endregion
		#region GetAssociatedGroup
		/// <summary>
		/// The keyword match ignores case through ToUpper, so "owners" and "Owner" both give
		/// AssociatedOwnerGroup. Any other string is treated as a property-bag key whose value is a
		/// group ID, such as a key written by StoreGroupId.
		/// </summary>
		internal static SPGroup GetAssociatedGroup(SPWeb web, string association)
		{
			if (association == null) return null;
			switch (association.ToUpper())
			{
				case "OWNER":
				case "OWNERS":
					return web.AssociatedOwnerGroup;
				case "MEMBER":
				case "MEMBERS":
					return web.AssociatedMemberGroup;
				case "VISITOR":
				case "VISITORS":
					return web.AssociatedVisitorGroup;
			}
			int? groupId = GetGroupId(web, association);
			return GetGroupById(web, groupId);
		}
		#endregion

		#region StoreGroupId
		/// <summary>
		/// Skips the write when the stored value already parses to this group's ID, which avoids a
		/// property-bag Update. A save failure is logged as an error and not rethrown. group must
		/// not be null, since group.ID is read before the try.
		/// </summary>
		internal static void StoreGroupId(SPWeb web, SPGroup group, string groupProperty)
		{
			int? propId = GetPropertyAsInt(web.Properties[groupProperty]);
			if (propId.HasValue && propId.Value == group.ID)
				return;

			try
			{
				SPPropertyBag props = web.Properties;
				props[groupProperty] = group.ID.ToString();
				props.Update();
			}
			catch (Exception e)
			{
				s_log.Error(String.Format("Could not store group id in web {0}", web.ServerRelativeUrl), e);
			}
		}
		#endregion

		#region AddToAssociatedGroupList
		/// <summary>
		/// Appends by default; the overload below can also place the group at index 0.
		/// </summary>
		internal static bool AddToAssociatedGroupList(SPWeb web, SPGroup group)
		{
			return AddToAssociatedGroupList(web, group, false);
		}

		/// <summary>
		/// If the group is already listed and addAtBegin is false, nothing changes and false is
		/// returned, so an entry is not added twice. With addAtBegin true an existing entry is
		/// moved to index 0, e.g. [A, B, C] with C becomes [C, A, B], and true is returned. No
		/// Update is called on the web here.
		/// </summary>
		internal static bool AddToAssociatedGroupList(SPWeb web, SPGroup group, bool addAtBegin)
		{
			IList<SPGroup> associatedGroups = web.AssociatedGroups;
			if (associatedGroups == null || group == null)
				return false;

			for (int i = 0; i < associatedGroups.Count; i++)
				if (associatedGroups[i].ID == group.ID)
				{
					if (addAtBegin == true)
					{
						associatedGroups.RemoveAt(i);

						associatedGroups.Insert(0, group);
						return true;
					}
					return false;
				}
			if (addAtBegin)
				associatedGroups.Insert(0, group);
			else
				associatedGroups.Add(group);
			return true;
		}
		#endregion

		#region RemoveFromAssociatedGroupList
		/// <summary>
		/// Removes only the first entry whose ID matches and returns true; null input or no match
		/// gives false.
		/// </summary>
		internal static bool RemoveFromAssociatedGroupList(SPWeb web, SPGroup group)
		{
			IList<SPGroup> associatedGroups = web.AssociatedGroups;
			if (associatedGroups == null || group == null)
				return false;

			for (int i = 0; i < associatedGroups.Count; i++)
				if (associatedGroups[i].ID == group.ID)
				{
					associatedGroups.RemoveAt(i);
					return true;
				}
			return false;
		}
		#endregion

		#region Utils
		/// <summary>
		/// Resolves a group from a property-bag key in one step, the same as GetGroupById(web,
		/// GetGroupId(web, groupProperty)).
		/// </summary>
		private static SPGroup GetGroupByProperty(SPWeb web, string groupProperty)
		{
			string groupProp = web.Properties[groupProperty];
			int? groupId = GetPropertyAsInt(groupProp);
			if (!groupId.HasValue)
				return null;
			return GetGroupById(web, groupId.Value);
		}

		private static int? GetPropertyAsInt(string property)
		{
			return GetPropertyAsInt(property, default(int?));
		}
		/// <summary>
		/// Empty or unparsable text yields defValue. Int32.TryParse accepts surrounding spaces, and
		/// text outside the int range also falls back to defValue.
		/// </summary>
		private static int? GetPropertyAsInt(string property, int? defValue)
		{
			if (String.IsNullOrEmpty(property))
				return defValue;

			int val;
			if (Int32.TryParse(property, out val))
				return val;
			return defValue;
		}
		#endregion
	}
}
