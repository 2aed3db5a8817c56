// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections.Generic;
using System.Security;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// An app principal (an add-in's identity) registered in a site collection.
    /// </summary>
    public sealed partial class SPAppPrincipal
    {
        private readonly string m_appId;
        private readonly string m_displayName;
        private readonly List<Uri> m_redirectAddresses;

        internal SPAppPrincipal(string appId, string displayName, IEnumerable<Uri> redirectAddresses)
        {
            m_appId = appId;
            m_displayName = displayName;
            m_redirectAddresses = new List<Uri>(redirectAddresses);
        }

        public string DisplayName
        {
            get { return m_displayName; }
        }

        public string NameIdentifier
        {
            get { return m_appId; }
        }

        public IList<Uri> RedirectAddresses
        {
            get { return m_redirectAddresses; }
        }
    }

    /// <summary>
    /// The name of an app principal: its client id.
    /// </summary>
    public sealed partial class SPAppPrincipalName
    {
        private readonly string m_identifier;

        private SPAppPrincipalName(string identifier)
        {
            m_identifier = identifier;
        }

        public static SPAppPrincipalName CreateFromAppPrincipalIdentifier(string identifier)
        {
            return new SPAppPrincipalName(identifier);
        }

        public string AppPrincipalIdentifier
        {
            get { return m_identifier; }
        }
    }

    public enum SPAppPrincipalIdentityProvider
    {
        Internal = 0,
        External = 1
    }

    /// <summary>
    /// The secret of an app principal and how long it is valid.
    /// </summary>
    public sealed partial class SPAppPrincipalCredential
    {
        private SPAppPrincipalCredential(SecureString key, DateTime validFrom, DateTime validTo)
        {
            SymmetricKey = key;
            ValidFrom = validFrom;
            ValidTo = validTo;
        }

        public SecureString SymmetricKey { get; private set; }

        public DateTime ValidFrom { get; private set; }

        public DateTime ValidTo { get; private set; }

        public static SPAppPrincipalCredential CreateFromSymmetricKey(SecureString symmetricKey, DateTime validFrom, DateTime validTo)
        {
            return new SPAppPrincipalCredential(symmetricKey, validFrom, validTo);
        }
    }

    /// <summary>
    /// What an app principal from outside is made with.
    /// </summary>
    public sealed partial class SPExternalAppPrincipalCreationParameters
    {
        private readonly List<Uri> m_redirectAddresses = new List<Uri>();

        public SPExternalAppPrincipalCreationParameters(string appId, string displayName, IEnumerable<string> appEndpointAuthorities, SPAppPrincipalCredential credential)
        {
            AppId = appId;
            DisplayName = displayName;
            AppEndpointAuthorities = new List<string>(appEndpointAuthorities ?? new string[0]);
            Credential = credential;
        }

        public string AppId { get; private set; }

        public string DisplayName { get; private set; }

        public IList<string> AppEndpointAuthorities { get; private set; }

        public SPAppPrincipalCredential Credential { get; private set; }

        public IList<Uri> RedirectAddresses
        {
            get { return m_redirectAddresses; }
        }
    }

    /// <summary>
    /// The app principals registered in a site collection (kept on its root web).
    /// </summary>
    public sealed partial class SPAppPrincipalManager
    {
        private readonly SPWeb m_rootWeb;

        private SPAppPrincipalManager(SPWeb rootWeb)
        {
            m_rootWeb = rootWeb;
        }

        public static SPAppPrincipalManager GetManager(SPWeb web)
        {
            return new SPAppPrincipalManager(web.Site.RootWeb);
        }

        /// <summary>
        /// The registered app principal with the name, or null.
        /// </summary>
        public SPAppPrincipal LookupAppPrincipal(SPAppPrincipalIdentityProvider provider, SPAppPrincipalName name)
        {
            SPAppPrincipal principal;
            // In this stub the provider argument is ignored and only the identifier is looked up,
            // in the root web's dictionary, case-insensitively; SharePoint's manager looks the
            // principal up by provider and name together.
            m_rootWeb.AppPrincipals.TryGetValue(name.AppPrincipalIdentifier, out principal);
            return principal;
        }

        /// <summary>
        /// Registers the app principal; throws SPException when its id is registered already.
        /// </summary>
        public SPAppPrincipal CreateAppPrincipal(SPExternalAppPrincipalCreationParameters parameters)
        {
            if (m_rootWeb.AppPrincipals.ContainsKey(parameters.AppId))
            {
                throw new SPException("An app principal with the id " + parameters.AppId + " already exists.");
            }
            // Only the id, display name and redirect addresses are kept here: the credential and
            // the endpoint authorities of the parameters are dropped, while SharePoint registers
            // the credential with the app principal.
            SPAppPrincipal principal = new SPAppPrincipal(parameters.AppId, parameters.DisplayName, parameters.RedirectAddresses);
            m_rootWeb.AppPrincipals[parameters.AppId] = principal;
            return principal;
        }
    }

    /// <summary>
    /// The rights of app principals on a web and its site collection.
    /// </summary>
    public sealed partial class SPAppPrincipalPermissionsManager
    {
        private readonly SPWeb m_web;

        public SPAppPrincipalPermissionsManager(SPWeb web)
        {
            m_web = web;
        }

        public SPAppPrincipalPermissionKind GetAppPrincipalWebPermission(SPAppPrincipal appPrincipal)
        {
            SPAppPrincipalPermissionKind kind;
            return m_web.AppWebPermissions.TryGetValue(appPrincipal.NameIdentifier, out kind) ? kind : SPAppPrincipalPermissionKind.None;
        }

        public SPAppPrincipalPermissionKind GetAppPrincipalSitePermission(SPAppPrincipal appPrincipal)
        {
            SPAppPrincipalPermissionKind kind;
            return m_web.Site.RootWeb.AppSitePermissions.TryGetValue(appPrincipal.NameIdentifier, out kind) ? kind : SPAppPrincipalPermissionKind.None;
        }

        public void AddAppPrincipalToWeb(SPAppPrincipal appPrincipal, SPAppPrincipalPermissionKind right)
        {
            m_web.AppWebPermissions[appPrincipal.NameIdentifier] = right;
        }

        public void AddAppPrincipalToSite(SPAppPrincipal appPrincipal, SPAppPrincipalPermissionKind right)
        {
            m_web.Site.RootWeb.AppSitePermissions[appPrincipal.NameIdentifier] = right;
        }

        public bool IsAppOnlyPolicyAllowed(SPAppPrincipal appPrincipal)
        {
            return m_web.Site.RootWeb.AppOnlyPolicies.Contains(appPrincipal.NameIdentifier);
        }

        public void UpdateAppOnlyPolicy(SPAppPrincipal appPrincipal, bool allowAppOnlyPolicy)
        {
            HashSet<string> policies = m_web.Site.RootWeb.AppOnlyPolicies;
            if (allowAppOnlyPolicy)
            {
                policies.Add(appPrincipal.NameIdentifier);
            }
            else
            {
                policies.Remove(appPrincipal.NameIdentifier);
            }
        }
    }

    public enum SPAppPrincipalPermissionKind
    {
        None = 0,
        Guest = 1,
        Read = 2,
        Write = 3,
        Manage = 4,
        FullControl = 5
    }

    /// <summary>
    /// App principals and their rights, kept on the web (the site collection's on its root web).
    /// </summary>
    public partial class SPWeb
    {
        private Dictionary<string, SPAppPrincipal> m_appPrincipals;
        private Dictionary<string, SPAppPrincipalPermissionKind> m_appWebPermissions;
        private Dictionary<string, SPAppPrincipalPermissionKind> m_appSitePermissions;
        private HashSet<string> m_appOnlyPolicies;

        internal Dictionary<string, SPAppPrincipal> AppPrincipals
        {
            get { return m_appPrincipals ?? (m_appPrincipals = new Dictionary<string, SPAppPrincipal>(StringComparer.OrdinalIgnoreCase)); }
        }

        internal Dictionary<string, SPAppPrincipalPermissionKind> AppWebPermissions
        {
            get { return m_appWebPermissions ?? (m_appWebPermissions = new Dictionary<string, SPAppPrincipalPermissionKind>(StringComparer.OrdinalIgnoreCase)); }
        }

        internal Dictionary<string, SPAppPrincipalPermissionKind> AppSitePermissions
        {
            get { return m_appSitePermissions ?? (m_appSitePermissions = new Dictionary<string, SPAppPrincipalPermissionKind>(StringComparer.OrdinalIgnoreCase)); }
        }

        internal HashSet<string> AppOnlyPolicies
        {
            get { return m_appOnlyPolicies ?? (m_appOnlyPolicies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)); }
        }
    }
}
