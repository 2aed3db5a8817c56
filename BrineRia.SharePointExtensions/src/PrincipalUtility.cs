using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using BrineRia.Common.Logging;
using Microsoft.IdentityModel.Claims;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// Provides extensions for principals and roles.
    /// </summary>
    public static class PrincipalUtility
    {
        #region Fields

        private static ILog s_log = LogFactory.GetLogger(typeof(PrincipalUtility).FullName);

        /// <summary>
        /// Available separators if principal are supplied as string list.
        /// </summary>
        /// <remarks>
        /// Using a space is tempting but it is not a reliable separator as some principals include space. So space is not allowed.
        /// </remarks>
        public static char[] ListSeparator = new char[] { ';', ',' };

        /// <summary>
        /// Fixed encoded claim logins. They are returned for #EVERYONE and #ALLWINDOWS and compared
        /// case-insensitively in IsEveryone and IsAllAuthenticatedUser.
        /// </summary>
        private static string EveryoneClaim = "c:0(.s|true";

        private static string AllWindowsUsersClaim = "c:0!.s|windows";

        #endregion Fields

        #region Public methods

        /// <summary>
        /// Users give their login name, not the display name. Members that are neither principal
        /// nor role fall back to the numeric ID, and null gives "".
        /// </summary>
        public static string GetName(SPMember member)
        {
            string name;
            if (member == null)
            {
                name = string.Empty;
            }
            else if (member is SPPrincipal)
            {
                if (member is SPUser)
                {
                    SPUser user = (SPUser)member;
                    name = user.LoginName;
                }
                else if (member is SPGroup)
                {
                    SPGroup group = (SPGroup)member;
                    name = group.Name;
                }
                else
                {
                    name = ((SPPrincipal)member).Name;
                }
            }
            else if (member is SPRole)
            {
                SPRole role = (SPRole)member;
                name = role.Name;
            }
            else
            {
                name = member.ID.ToString();
            }
            return name;
        }

        /// <summary>
        /// The ID is passed but only the name and kind appear, e.g. login "dom\bob" gives "dom\bob
        /// [user]", or "[domaingroup]" when the user entry is a domain group.
        /// </summary>
        public static string GetNameWithType(SPMember member)
        {
            string name;
            if (member == null)
            {
                name = string.Empty;
            }
            else if (member is SPPrincipal)
            {
                if (member is SPUser)
                {
                    SPUser user = (SPUser)member;
                    name = string.Format("{1} [{2}]", user.ID, user.LoginName, user.IsDomainGroup ? "domaingroup" : "user");
                }
                else if (member is SPGroup)
                {
                    SPGroup group = (SPGroup)member;
                    name = string.Format("{1} [securitygroup]", group.ID, group.Name);
                }
                else
                {
                    name = ((SPPrincipal)member).Name;
                }
            }
            else if (member is SPRole)
            {
                SPRole role = (SPRole)member;
                name = string.Format("{1} [role]", role.ID, role.Name);
            }
            else
            {
                name = string.Format("{0} [member]", member.ID);
            }
            return name;
        }

        public static string GetLoginName(SPPrincipal principal)
        {
            if (principal == null)
                return null;

            return principal.LoginName;
        }

        /// <summary>
        /// Gets the type name of the specified member.
        /// </summary>
        /// <param name="member">The principal member.</param>
        /// <returns><c>SecurityGroup</c> for a security group, <c>User</c> for a user, <c>DomainGroup</c> for an Active Directory group or an empty string.</returns>
        public static string GetPrincipalType(SPMember member)
        {
            string type;
            // Besides the documented values, principals other than users and groups give
            // "Unknown", and roles or other members give "Member".
            if (member == null)
            {
                type = string.Empty;
            }
            else if (member is SPPrincipal)
            {
                if (member is SPUser)
                {
                    SPUser user = (SPUser)member;
                    type = user.IsDomainGroup ? "DomainGroup" : "User";
                }
                else if (member is SPGroup)
                {
                    type = "SecurityGroup";
                }
                else
                {
                    type = "Unknown";
                }
            }
            else
            {
                type = "Member";
            }
            return type;
        }

        /// <summary>
        /// Find a principal with the specified name (either user or group).
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="name">The principal name, login or group name.</param>
        /// <returns>The principal or null if the principal doesn't exsist in the site.</returns>
        public static SPPrincipal FindPrincipal(SPWeb web, string name)
        {
            return FindPrincipal(web, name, false);
        }


        /// <summary>
        /// Find a principal with the specified name (either user or group).
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="name">The principal name, login or group name.</param>
        /// <param name="quiet"><c>true</c> does not write log messages, otherwise <c>false</c>.</param>
        /// <returns>The principal or null if the principal doesn't exsist in the site.</returns>
        public static SPPrincipal FindPrincipal(SPWeb web, string name, bool quiet)
        {
            SPPrincipal principal = null;

            // find a user first
            principal = FindUser(web, name, quiet);

            // else find a group
            if (principal == null)
            {
                principal = FindGroup(web, name, quiet);
            }
            return principal;
        }

        /// <summary>
        /// Find a principal with the specified name (either user or group).
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="name">The principal name, login or group name.</param>
        /// <returns>The principal or null if the principal doesn't exsist in the site.</returns>
        public static SPPrincipal FindPrincipalGroupFirst(SPWeb web, string name)
        {
            return FindPrincipalGroupFirst(web, name, false);
        }

        /// <summary>
        /// Find a principal with the specified name (either user or group).
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="name">The principal name, login or group name.</param>
        /// <param name="quiet"><c>true</c> does not write log messages, otherwise <c>false</c>.</param>
        /// <returns>The principal or null if the principal doesn't exsist in the site.</returns>
        public static SPPrincipal FindPrincipalGroupFirst(SPWeb web, string name, bool quiet)
        {
            SPPrincipal principal = null;

            // find a group first
            principal = FindGroup(web, name, quiet);

            // else find a user
            if (principal == null)
            {
                principal = FindUser(web, name, quiet);
            }

            return principal;
        }

        /// <summary>
        /// Find a principla with the specified name (either group, user or group association).
        /// </summary>
        /// <remarks>Allow a group name to be set as #OWNER, #VISITOR, #MEMBER to indicate the associated groups of a web.</remarks>
        /// <param name="web">The web.</param>
        /// <param name="name">The principal name, login, group name or association.</param>
        /// <returns>The principal or null if the principal doesn't exsist in the site.</returns>
        /// <seealso cref="FindPrincipal"/>
        public static SPPrincipal FindPrincipalGroupOrAssocationFirst(SPWeb web, string name)
        {
            return FindPrincipalGroupOrAssocationFirst(web, name, false);
        }

        /// <summary>
        /// Find a principla with the specified name (either group, user or group association).
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="name">The principal name, login, group name or association.</param>
        /// <param name="quiet"><c>true</c> does not write log messages, otherwise <c>false</c>.</param>
        /// <returns>The principal or null if the principal doesn't exsist in the site.</returns>
        public static SPPrincipal FindPrincipalGroupOrAssocationFirst(SPWeb web, string name, bool quiet)
        {
            SPPrincipal principal = null;

            // find a group or association first
            principal = FindGroupOrAssociation(web, name, quiet);

            // else find a user
            if (principal == null)
            {
                principal = FindUserOrWellknown(web, name, quiet);
            }

            return principal;
        }

        /// <summary>
        /// Find an user in the this web.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="name">The login name of the user.</param>
        /// <returns>The user or null if not found.</returns>
        public static SPUser FindUser(SPWeb web, string name)
        {
            return FindUser(web, name, false);
        }

        /// <summary>
        /// Find an user in the this web.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="name">The login name of the user.</param>
        /// <param name="quiet"><c>true</c> does not write log messages, otherwise <c>false</c>.</param>
        /// <returns>The user or null.</returns>
        /// <seealso cref="SPUserCollection.GetByLogin"/>
        public static SPUser FindUser(SPWeb web, string name, bool quiet)
        {
            SPUserCollection users = web.AllUsers;
            SPUser user = null;

            try
            {
                // The indexer throws for an unknown login. Every exception becomes a null result,
                // with a warning unless quiet.
                user = users[name];
            }
            catch (Exception ex)
            {
                if (quiet == false)
                {
                    if (s_log.IsWarnEnabled)
                        s_log.Warn(string.Format("User {0} not in web {1}.", name, web.Name));
                }
            }

            return user;
        }

        public static SPUser FindUserOrWellknown(SPWeb web, string name)
        {
            return FindUserOrWellknown(web, name, false);
        }

        public static SPUser FindUserOrWellknown(SPWeb web, string name, bool quiet)
        {
            // Null or empty returns null before any lookup and never logs.
            if (string.IsNullOrEmpty(name))
                return null;

            if (name.StartsWith("#"))
            {
                // Tokens match case-insensitively, e.g. "#everyone" becomes the Everyone claim. An
                // unknown "#" token reaches FindUser unchanged. #ALLAUTHENTICATED depends on the
                // web through SPUtility, while #NTAUTHENTICATED is a fixed account name.
                switch (name.ToUpper())
                {
                    case "#EVERYONE":
                        name = EveryoneClaim;
                        break;
                    case "#ALLWINDOWS":
                        name = AllWindowsUsersClaim;
                        break;
                    case "#ALLAUTHENTICATED":
                        name = SPUtility.GetAllAuthenticatedUsers(web);
                        break;
                    case "#NTAUTHENTICATED":
                        name = @"NT AUTHORITY\authenticated users";
                        break;
                }
            }

            return FindUser(web, name, quiet);
        }

        /// <summary>
        /// Find a group in the this web.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="groupName">The group name.</param>
        /// <returns>The group or null if not found.</returns>
        public static SPGroup FindGroup(SPWeb web, string groupName)
        {
            return FindGroup(web, groupName, false);
        }

        /// <summary>
        /// Find a group in the this web.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="groupName">The group name.</param>
        /// <param name="quiet"><c>true</c> does not write log messages, otherwise <c>false</c>.</param>
        /// <returns>The group or null if not found.</returns>
        public static SPGroup FindGroup(SPWeb web, string groupName, bool quiet)
        {
            // SiteGroups holds the groups of the whole site collection, so a match need not have
            // any rights on this web.
            SPGroupCollection groups = web.SiteGroups;
            SPGroup group = null;
            try
            {
                group = groups[groupName];
            }
            catch (Exception ex)
            {
                if (quiet == false)
                {
                    if (s_log.IsWarnEnabled)
                        s_log.Warn(string.Format("Group '{0}' not in web {1}.", groupName, web.Name));
                }
            }

            return group;
        }

        /// <summary>
        /// Get the associated group (owners, members, visitors).
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="groupName">The group name.</param>
        /// <returns>The group.</returns>
        /// <see cref="GetAssociatedGroup(SPWeb,string)"/>
        public static SPGroup FindGroupOrAssociation(SPWeb web, string groupName)
        {
            return FindGroupOrAssociation(web, groupName, false);
        }

        /// <summary>
        /// Get the associated group (owners, members, visitors).
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="groupName">The group name.</param>
        /// <param name="quiet"><c>true</c> does not write log messages, otherwise <c>false</c>.</param>
        /// <returns>The group.</returns>
        /// <see cref="GetAssociatedGroup(SPWeb,string)"/>
        public static SPGroup FindGroupOrAssociation(SPWeb web, string groupName, bool quiet)
        {
            // The leading '#' is stripped, e.g. "#OWNER" becomes "OWNER". An unrecognised
            // association returns null without logging and without trying a group literally named
            // with '#'.
            if (groupName.StartsWith("#"))
            {
                return GetAssociatedGroup(web, groupName.Substring(1));
            }
            else
            {
                SPGroupCollection groups = web.SiteGroups;
                SPGroup group = null;

                try
                {
                    group = groups[groupName];
                }
                catch (Exception ex)
                {
                    if (quiet == false)
                    {
                        if (s_log.IsWarnEnabled)
                            s_log.Warn(string.Format("Group '{0}' not in web {1}.", groupName, web.Name));
                    }
                }

                return group;
            }
        }

        /// <summary>
        /// Get the associated default group (owners, members, visitors).
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="association">The assocation, either <c>Owners</c>, <c>Members</c> or <c>Visitors</c>.</param>
        /// <returns>the group or null if the association that is not allowed.</returns>
        public static SPGroup GetAssociatedGroup(SPWeb web, string association)
        {
            if (association == null)
                return null;

            // Singular and plural are both accepted, case-insensitively. The associated group
            // itself may be null when the web has none.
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

            return null;
        }

        /// <summary>
        /// Get the associated default group id (owners, members, visitors).
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="association">The assocation, either <c>Owners</c>, <c>Members</c> or <c>Visitors</c>.</param>
        /// <returns>the group or null if the association that is not allowed.</returns>
        public static int? GetAssociatedGroupId(SPWeb web, string association)
        {
            if (association == null)
                return null;

            // GetGroupId turns a missing association into null instead of throwing.
            switch (association.ToUpper())
            {
                case "OWNER":
                case "OWNERS":
                    return GetGroupId(web.AssociatedOwnerGroup);

                case "MEMBER":
                case "MEMBERS":
                    return GetGroupId(web.AssociatedMemberGroup);

                case "VISITOR":
                case "VISITORS":
                    return GetGroupId(web.AssociatedVisitorGroup);
            }

            return null;
        }

        /// <summary>
        /// Gets the group id.
        /// </summary>
        /// <param name="group">The group.</param>
        /// <returns>The id of the group or null if the group is null.</returns>
        public static int? GetGroupId(SPGroup group)
        {
            if (group == null)
                return null;

            return group.ID;
        }

        /// <summary>
        /// Find a wellknown user "Everyone" within the given web.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <returns>The user is required. May be <c>null</c>if not found.</returns>
        public static SPUser FindEveryoneUser(SPWeb web)
        {
            // Quiet, because a missing Everyone entry is an expected outcome rather than a
            // warning.
            return FindUser(web, EveryoneClaim, true);
        }


        public static SPUser FindUserByEMail(SPWeb web, string email)
        {
            SPUser user = null;
            SPUserCollection users = web.AllUsers;

            user = users.GetByEmail(email);

            return user;
        }

        public static SPUser FindUserByName(SPWeb web, string name)
        {
            SPUser user = null;
            SPUserCollection users = web.AllUsers;

            // Linear scan with an exact, case-sensitive display-name match. The first match wins,
            // and no match gives null.
            foreach (SPUser item in users)
            {
                if (item.Name.Equals(name))
                {
                    user = item;
                    break;
                }
            }

            return user;
        }

        public static SPPrincipal GetPrincipal(SPWeb web, int principalId)
        {
            SPPrincipal principal = null;
            try
            {
                // Users are tried before groups, so an ID found among users is never looked up as
                // a group. Both failures are swallowed, and the result is then null.
                principal = web.AllUsers.GetByID(principalId);
            }
            catch // swallow...
            { }

            if (principal == null)
            {
                try
                {
                    principal = web.SiteGroups.GetByID(principalId);
                }
                catch // swallow...
                { }
            }
            return principal;
        }

        /// <summary>
        /// Retrieves a collection of users from the provided string.
        /// </summary>
        public static List<SPPrincipal> FindPrincipals(SPWeb web, string members)
        {
            return FindPrincipals(web, members, false);
        }

        public static List<SPPrincipal> FindPrincipals(SPWeb web, string members, bool resolve)
        {
            List<SPPrincipal> principals = new List<SPPrincipal>();
            if (members != null)
            {
                // Entries are neither trimmed nor filtered, e.g. "a; b" looks up "a" and " b", and
                // "a;;b" also looks up "".
                string[] values = members.Split(PrincipalUtility.ListSeparator);

                SPPrincipal principal;
                SPGroup group;
                foreach (string value in values)
                {
                    // Not quiet, so each unmatched entry logs warnings for both the user and the
                    // group lookup.
                    principal = PrincipalUtility.FindPrincipal(web, value);

                    // With resolve, groups expand to their users and are not added themselves. A
                    // group whose membership the current user cannot view adds nothing, and
                    // duplicates are kept.
                    if (resolve)
                    {
                        if (principal is SPUser)
                        {
                            principals.Add(principal);
                        }
                        else if (principal is SPGroup)
                        {
                            group = (SPGroup)principal;
                            if (group.CanCurrentUserViewMembership)
                            {
                                foreach (SPUser user in group.Users)
                                {
                                    principals.Add((SPPrincipal)user);
                                }
                            }
                        }
                    }
                    else if (principal != null)
                    {
                        principals.Add(principal);
                    }
                }
            }
            return principals;
        }

        public static SPPrincipal EnsurePrincipal(SPWeb web, string name)
        {
            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(string.Format("Try to find principal by the name '{0}' in the web '{1}'...", name, web.Url));
            }

            // Lookup comes first because EnsureUser adds the login to the web. A group name found
            // here is returned as is.
            SPPrincipal principal = PrincipalUtility.FindPrincipal(web, name);
            if (principal == null)
            {
                principal = PrincipalUtility.EnsureUser(web, name);
            }

            if (principal != null && s_log.IsDebugEnabled)
            {
                s_log.Debug(string.Format("Found principal '{0}'.", principal.Name));
            }

            return principal;
        }

        internal static SPUser EnsureUser(SPWeb web, string loginName)
        {
            // Temporarily set AllowUnsafeUpdates = true.
            // EnsureUser() would otherwise fail if SPWeb.AllowUnsafeUpdates is false.
            bool saveAllowUnsafeUpdates = web.AllowUnsafeUpdates;

            try
            {
                web.AllowUnsafeUpdates = true;
                return web.EnsureUser(loginName);
            }
            finally
            {
                // Restored in finally so the web's flag returns to its earlier value even when
                // EnsureUser throws.
                web.AllowUnsafeUpdates = saveAllowUnsafeUpdates;
            }
        }
        #endregion Public methods

        public static string GetNtAuthenticatedUser()
        {
            SecurityIdentifier ntAuthenticatedUserSid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            // The translated account name follows the system language, so it is not a fixed
            // string.
            NTAccount ntAuthenticatedUserAccount = (NTAccount)ntAuthenticatedUserSid.Translate(typeof(NTAccount));
            return ntAuthenticatedUserAccount.Value;
        }

        public static string GetEveryoneUserLogin()
        {
            return EveryoneClaim;
        }

        public static string GetAllAuthenticatedLogin()
        {
            return GetNtAuthenticatedUser();
        }

        public static string GetWindowsAuthenticatedLogin()
        {
            return AllWindowsUsersClaim;
        }

        public static bool IsSystemAccount(SPUser user)
        {
            // A domain group entry never counts as the system account, even with a matching login.
            if (user.IsDomainGroup)
                return false;

            return user.LoginName.Equals(@"SHAREPOINT\system", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSystemAccount(string login)
        {
            return login.Equals(@"SHAREPOINT\system", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsAllAuthenticatedUser(SPUser user)
        {
            // Only domain-group entries qualify. Claims logins are compared with the fixed claim,
            // and classic logins with SPUtility's value for the user's web.
            if (!user.IsDomainGroup)
            {
                return false;
            }

            string loginName = user.LoginName;
            if (SPClaimProviderManager.IsEncodedClaim(loginName))
            {
                return loginName.Equals(AllWindowsUsersClaim, StringComparison.OrdinalIgnoreCase);
            }

            string allAuthenticatedUsers = SPUtility.GetAllAuthenticatedUsers(user.ParentWeb);
            return loginName.Equals(allAuthenticatedUsers, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsEveryone(SPUser user)
        {
            if (!user.IsDomainGroup)
            {
                return false;
            }

            string loginName = user.LoginName;
            // A classic, non-claims login never counts as Everyone.
            return SPClaimProviderManager.IsEncodedClaim(loginName) && loginName.Equals(EveryoneClaim, System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsClaimsWindowsUser()
        {
            // The thread principal is used, not the SharePoint context. A non-claims or
            // unauthenticated identity gives false.
            IClaimsIdentity claimsIdentity = System.Threading.Thread.CurrentPrincipal.Identity as IClaimsIdentity;
            if (claimsIdentity != null && claimsIdentity.IsAuthenticated)
            {
                // GetSingleClaim takes the first claim of that type by ordinal comparison.
                Claim identityProviderClaim = GetSingleClaim(claimsIdentity.Claims, SPClaimTypes.IdentityProvider);

                if (SPClaim.EqualClaimValues(identityProviderClaim.Value, SPIdentityProviderTypes.Windows))
                {
                    return true;
                }
            }

            return false;
        }

        public static string ConvertClaimsToWindowLogin(SPUser user)
        {
            if (user == null || string.IsNullOrEmpty(user.LoginName))
                return null;

            return ConvertClaimsToWindowLogin(user.LoginName);
        }

        public static string ConvertClaimsToWindowLogin(string login)
        {
            // A non-claims login is returned unchanged. When conversion fails the encoded claim
            // login is returned as it came.
            if (SPClaimProviderManager.IsEncodedClaim(login))
            {
                SPClaimProviderManager manager = SPClaimProviderManager.Local;
                if (manager != null)
                {
                    // Can fail for Facebook and Windows live id claim
                    try
                    {
                        login = manager.ConvertClaimToIdentifier(login);
                    }
                    catch (Exception ex)
                    {
                        // Use login as is...
                    }
                }
            }
            return login;
        }

        public static string ConvertWindowToClaimsLogin(string login)
        {
            // Already-encoded logins pass through, and without a local claim provider manager the
            // input is returned unchanged.
            if (!SPClaimProviderManager.IsEncodedClaim(login))
            {
                SPClaimProviderManager manager = SPClaimProviderManager.Local;
                if (manager != null)
                {
                    SPClaim claim = manager.ConvertIdentifierToClaim(login, SPIdentifierTypes.WindowsSamAccountName);
                    login = claim.ToEncodedString();
                }
            }
            return login;
        }

        public static string ConvertWindowsGroupToClaimsLogin(string login)
        {
            if (!SPClaimProviderManager.IsEncodedClaim(login))
            {
                SPClaimProviderManager manager = SPClaimProviderManager.Local;
                if (manager != null)
                {
                    SPClaim claim = manager.ConvertIdentifierToClaim(login, SPIdentifierTypes.WindowsSecurityGroupName);
                    login = claim.ToEncodedString();
                }
            }
            return login;
        }

        /// <summary>
        /// Returns null for SIDs that are not account SIDs. Any exception, including a malformed
        /// SID string, is logged and also gives null.
        /// </summary>
        public static string ConvertWindowsSidToClaimsLogin(string sid, bool isGroup)
        {
            try
            {
                SPClaimProviderManager manager = SPClaimProviderManager.Local;

                SPClaim claim;
                if (isGroup)
                {
                    claim = manager.ConvertIdentifierToClaim(sid, SPIdentifierTypes.WindowsSecurityGroupSid);
                }
                else
                {
                    // User SIDs go through their NT account name because the claim is built from
                    // the SAM account name; group SIDs convert directly.
                    SecurityIdentifier secIdFromToken = new SecurityIdentifier(sid);

                    // Check that we can get an account from the SecurityIdentifier.
                    if (!secIdFromToken.IsAccountSid())
                    {
                        return null;
                    }

                    // Retrieve the account
                    NTAccount accountFromSecIdFromToken = (NTAccount)secIdFromToken.
                        Translate(typeof(NTAccount));
                    claim = manager.ConvertIdentifierToClaim(accountFromSecIdFromToken.ToString(), SPIdentifierTypes.WindowsSamAccountName);
                }
                return claim.ToEncodedString();
            }
            catch (Exception ex)
            {
                s_log.Warn("Failed to convert windows sid", ex);
            }
            return null;
        }

        /// <summary>
        /// Gets the single claim.
        /// </summary>
        /// <param name="claims">The claims.</param>
        /// <param name="claimType">Type of the claim.</param>
        private static Claim GetSingleClaim(ClaimCollection claims, string claimType)
        {
            // A null claimType throws, and no matching claim gives null.
            if (claimType == null)
            {
                throw new ArgumentNullException("claimType");
            }

            foreach (Claim claim in claims)
            {
                if (string.Equals(claim.ClaimType, claimType))
                {
                    return claim;
                }
            }

            return null;
        }
    }
}
