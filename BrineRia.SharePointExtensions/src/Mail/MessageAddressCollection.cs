using System;
using System.Diagnostics;
using System.Net.Mail;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Mail
{
	/// <summary>
	/// Holds concats for Addresses of Mails. Its based on MailAddressCollection.
	/// Can only contain email addresses, no distribution lists are allowed.
	/// </summary>
	/// <remarks>
	/// Has a few helper methods to add Addreses from SPUser, SPGroup, SPFarm, etc.
	/// </remarks>
	public sealed class MessageAddressCollection {
		/// <summary>
		/// The wrapped collection keeps insertion order, and none of the Add methods consult
		/// ContainsEmail, so the same address can be listed more than once.
		/// </summary>
		private readonly MailAddressCollection m_addresses;
		private static readonly ILog s_log = LogFactory.GetLogger(typeof(MessageAddressCollection).FullName);

		/// <summary>
		/// Instances are only created inside this assembly, for example lazily by the To, Cc and
		/// Bcc getters of BaseMessageObject.
		/// </summary>
		internal MessageAddressCollection()
		{
			m_addresses = new MailAddressCollection();
		}
		
		/// <summary>Number of entries.</summary>
		public int Count
		{
			get{ return m_addresses.Count;}
		}
		
		/// <summary>
		/// Checks whether the given email is already within the set.
		/// </summary>
		/// <param name="email">The single email address.</param>
		/// <returns>true if the email is already listed.</returns>
		public bool ContainsEmail(string email)
		{
			bool found = false;
			foreach (MailAddress addr in m_addresses){
				// The match is on the bare address only and ignores case and display name. A null
				// email never matches, so the result is false.
				if (addr.Address.Equals(email,StringComparison.InvariantCultureIgnoreCase)) {
					found = true;
					break;
				}
			}
			return found;
		}
		
		/// <summary>
		/// </summary>
		/// <param name="addresses"></param>
		internal void CopyTo(MailAddressCollection addresses)
		{
			foreach(MailAddress addr in m_addresses){
				// The same MailAddress objects are added to the target, one by one, in the order
				// they were stored.
				addresses.Add(addr); // only possible with this collection.
			}
		}

		/// <summary></summary>
		/// <param name="addresses"></param>
		/// <returns></returns>
		public bool Add(MessageAddressCollection addresses)
		{
			// Returns false for a null or empty source. Otherwise every address is appended,
			// including ones already present.
			if (addresses == null || addresses.m_addresses == null || addresses.m_addresses.Count == 0) return false;
			foreach(MailAddress addr in addresses.m_addresses){
				m_addresses.Add(addr);
			}
			return true;
		}

		/// <summary></summary>
		/// <param name="email"></param>
		/// <returns></returns>
		public bool AddEmail(string email)
		{
			return AddEmailName(email,null);
		}
		
		/// <summary></summary>
		/// <param name="email"></param>
		/// <param name="displayName"></param>
		/// <returns></returns>
		public bool AddEmailName(string email, string displayName)
		{
			// Null or empty input is rejected with false. A malformed address throws
			// FormatException from the MailAddress constructor instead.
			if (string.IsNullOrEmpty(email)) return false;
			if (s_log.IsDebugEnabled) s_log.Debug(string.Format("Adding email {0} ('{1}').",email,displayName));
			m_addresses.Add(new MailAddress(email,displayName));
			return true;
		}

		/// <summary>
		/// Adds the email or splits first from a list of emails.
		/// </summary>
		/// <param name="emails">Eg. "someone@one.example,someone@two.example"</param>
		/// <returns>true if validation suceeds</returns>
		public bool AddEmails(string emails)
		{
			if (!string.IsNullOrEmpty(emails)) {
				// Both ',' and ';' are separators, and RemoveEmptyEntries drops empty pieces. For
				// example, "a@x;;b@y," yields two entries.
				if (emails.Contains(",") || emails.Contains(";")) {
					// Comma based list
					string[] items = emails.Split(new char[]{',',';'}, StringSplitOptions.RemoveEmptyEntries);
					foreach(string eml in items) {
						if (!string.IsNullOrEmpty(eml)) {
							if (s_log.IsDebugEnabled) s_log.Debug(string.Format("Adding email '{0}'.",eml));
							m_addresses.Add(eml);
						}
					}
				}else{
					// A single address goes straight to MailAddressCollection.Add(string), which
					// does its own parsing.
					m_addresses.Add(emails);
				}
			}
			// Always true, even for null or empty input. Parse errors surface as exceptions, not
			// as false.
			return true;
		}
		
		/// <summary>
		/// Attempts to add user from SPUser
		/// </summary>
		/// <param name="user">A valid SPUser (throws if not valid)</param>
		/// <returns>true if email is found and has been added</returns>
		/// <remarks>Would be nice to use MailAddress email data validation.</remarks>
		public bool AddUser(SPUser user)
		{
			// A null user is a caller error. A user without an email is only skipped, and the
			// method returns false.
			if (user == null){
				throw new ArgumentNullException("user","No user to add to this address list.");
			}
			if (string.IsNullOrEmpty(user.Email)) return false;
			return AddEmailName(user.Email,user.Name);
		}
		
		/// <summary>
		/// Attempts to add users from SPUserCollection
		/// </summary>
		/// <param name="users">A valid SPUserCollection (throws if not valid)</param>
		/// <returns>true if email is found and has been added</returns>
		/// <remarks>Would be nice to use MailAddress email data validation.</remarks>
		public bool AddUsers(SPUserCollection users)
		{
			if (users == null){
				throw new ArgumentNullException("users","No user to add to this address list.");
			}
			bool anyAdded = false;
			// True if at least one user had an email and was added. An empty collection gives
			// false.
			foreach (SPUser tmp in users){
				if (AddUser(tmp))
					anyAdded = true;
			}
			return anyAdded;
		}
		
		/// <summary>
		/// Attempts to add email users from associated Owners group for the given web
		/// </summary>
		/// <param name="web">A valid SPWeb (throws if not valid)</param>
		/// <returns>true if the user can see members and we were able to add users to this collection</returns>
		public bool AddOwners(SPWeb web)
		{
			
			if (web == null){
				throw new ArgumentNullException("web","No web to add to this address list.");
			}
			// A web may have no associated owner group. That is logged at info level and reported
			// as false, not thrown.
			SPGroup g = web.AssociatedOwnerGroup;
			if (g == null){
				if (s_log.IsInfoEnabled) s_log.Info(string.Format("Web {0} has no associated owner group .",web.Url));
				return false;
			}
			return AddUsersFromGroup(g);
		}
		
		/// <summary>
		/// Attempts to add email users from associated Members group for the given web
		/// </summary>
		/// <param name="web">A valid SPWeb (throws if not valid)</param>
		/// <returns>true if the user can see members and we were able to add users to this collection</returns>
		public bool AddMembers(SPWeb web)
		{
			if (web == null){
				throw new ArgumentNullException("web","No web to add to this address list.");
			}
			SPGroup g = web.AssociatedMemberGroup;
			if (g == null){
				if (s_log.IsInfoEnabled) s_log.Info(string.Format("Web {0} has no associated member group .",web.Url));
				return false;
			}
			return AddUsersFromGroup(g);
		}
		
		/// <summary>
		/// Attempts to add email users from associated Visitors group for the given web
		/// </summary>
		/// <param name="web">A valid SPWeb (throws if not valid)</param>
		/// <returns>true if the user can see members and we were able to add users to this collection</returns>
		public bool AddVisitors(SPWeb web)
		{
			if (web == null){
				throw new ArgumentNullException("web","No web to add to this address list.");
			}
			SPGroup g = web.AssociatedVisitorGroup;
			if (g == null){
				if (s_log.IsInfoEnabled) s_log.Info(string.Format("Web {0} has no associated visitor group .",web.Url));
				return false;
			}
			return AddUsersFromGroup(g);
		}
		
		/// <summary>
		/// Attempts to add email users from SPGroup (SPUserCollection).
		/// </summary>
		/// <param name="group">A valid SPGroup (throws if not valid) current user needs CanCurrentUserViewMembership.</param>
		/// <returns>true if the user can see members and we were able to add users to this collection</returns>
		public bool AddUsersFromGroup(SPGroup group)
		{
			if (group == null){
				throw new ArgumentNullException("group","No group to add to this address list.");
			}
			// Checked before group.Users is read. Without view permission nothing is added and the
			// result is false.
			if (!group.CanCurrentUserViewMembership){
				if (s_log.IsInfoEnabled) s_log.Info(string.Format("Current user cant see members of group {0}.",group.Name));
				return false;
			}
			bool anyAdded = false;
			foreach (SPUser tmp in group.Users){
				if (AddUser(tmp))
					anyAdded = true;
			}
			return anyAdded;			
		}
		
		/// <summary>
		/// Attempts to resolve an email list from a SPPropertyBag (by Key), String emails "," or ";" delimited allowed.
		/// You may pass multiple lists.
		/// </summary>
		/// <param name="web">Reads from the AllProperties on an Web (SPWeb), will also check parents.</param>
		/// <param name="propertyName">Key of the property.</param>
		/// <returns>True if no exception is thrown.</returns>
		public bool AddFromWebProperty(SPWeb web, string propertyName)
		{
			return AddFromWebProperty(web,propertyName,true);
		}
		
		/// <summary>
		/// Attempts to resolve an email list from a SPPropertyBag (by Key).
		/// </summary>
		/// <param name="web">Reads from the AllProperties on an Web (SPWeb), will also check parents.</param>
		/// <param name="propertyName">Key of the property.</param>
		/// <param name="inheritFromRoot">Whether to include properties from root.</param>
		/// <returns>True if no exception is thrown.</returns>
		public bool AddFromWebProperty(SPWeb web, string propertyName, bool inheritFromRoot)
		{
			if (web == null){
				throw new ArgumentNullException("web","No group to add to this address list.");
			}
			// Returns false only when the property is missing or empty. Otherwise the result is
			// AddEmails, which always returns true.
			string emailList = PropertyUtility.GetProperty(web,propertyName,inheritFromRoot);
			if (string.IsNullOrEmpty(emailList)) return false;
			return AddEmails(emailList);
		}

		/// <summary> 
		/// Attempts to Load the SPServer Administrators Email from the current SPSite WebApplication (no 2003 as if this is the case we are already there)
		/// </summary>
		/// <remarks>Errors are ignored.</remarks>
		internal void AddServerAdmin()
		{
			// Outside a SharePoint request context there is no current site, and nothing is added.
			SPSite s = SharePointUtility.CurrentSite;
			if (s != null){
				AddServerAdmin(s);
			}
		}
		
		/// <summary> 
		/// Attempts to Load the SPServer Administrators Email from the given SPSite WebApplication (no 2003 as if this is the case we are already there)
		/// </summary>
		/// <remarks>Returns true if server admin can be added. Error is ignored otw.</remarks>
		/// <param name="site"/>
		public bool AddServerAdmin(SPSite site)
		{
			// The site is dereferenced directly, so it must not be null.
			return AddServerAdmin(site.WebApplication);
		}

		/// <summary> 
		/// Attempts to Load the SPServer Administrators Email from the given SPWebApplication
		/// </summary>
		/// <remarks>Uses the reply-to address if set, else the sender address. Returns true if server admin can be added. Error is ignored otw.</remarks>
		/// <param name="webApplication">An SPWebApplication</param>
		public bool AddServerAdmin(SPWebApplication webApplication)
		{
			bool added = false;
			// Access-denied errors are made to throw here rather than trigger SharePoint's
			// access-denied handling. The exception is swallowed below, so callers only see false.
			// The caller's setting is restored in finally.
			bool catchAccessDenied = SPSecurity.CatchAccessDeniedException;
			try{
				try{
					SPSecurity.CatchAccessDeniedException = false;
					// The reply-to address wins when set. An empty sender address makes AddEmail
					// return false.
					if (!string.IsNullOrEmpty(webApplication.OutboundMailReplyToAddress))
						added = AddEmail(webApplication.OutboundMailReplyToAddress);
					else
						added = AddEmail(webApplication.OutboundMailSenderAddress);
				}catch(Exception){
				}
			}finally{
				SPSecurity.CatchAccessDeniedException = catchAccessDenied;
			}
			return added;
		}
		
		/// <summary>
		/// Address Mail Parsing on Send is apparently to tough for the SmtpClient.
		/// You might want to turn mail addresses into strings and init mailmessage with this.
		/// </summary>
		/// <returns>A List with email addresses.</returns>
		public System.Collections.Generic.IList<string> ToEmailList()
		{
			// A new list on every call, holding only bare addresses. Display names are dropped.
			System.Collections.Generic.List<string> addr = new  System.Collections.Generic.List<string>();
			foreach(MailAddress tmp in m_addresses){
				addr.Add(tmp.Address);
			}
			return addr;
		}
		
		/// <summary>
		/// CSV of Address (try to keep this small as we log this too).
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// MailAddressCollection formats this as a comma-separated list that includes display
			// names.
			return m_addresses.ToString();
		}
	}
}
