using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Runtime.InteropServices;
using System.Net;
using System.Configuration;
using System.Security.Principal;
using BrineRia.Common.Logging;
using System.Xml;

namespace BrineRia.SharePointExtensions
{
	#region ENUMERATIONS
	#endregion

	/// <summary>
	/// Utilities for AccessConfiguration
	/// </summary>
	/// <remarks>
	///		The user configured for the S係erver and the user configured for External resource must be (must be able to see in the AD)
	///			A typical error is: 
	///				The referenced assembly exists, but unable to load. This may be cause if the Sandbox is unable to load the reference assembly.
	///		There so much differente ways for the system to config the access:
	///			LDAP user
	///			AD user
	///			AD user + domain
	///		Another posible error could be because the user hasn't acces to the files
	/// </remarks>
	public sealed class AccessUtility
	{
		// Private constructor to avoid instances.
		private AccessUtility() { }

		/// <summary>
		/// Check if a configuration is a standard configuration.
		/// </summary>
		/// <param name="cfgName">name of the configuration (from server config or an Xml) or null if none (user the default process credentials)</param>
		/// <returns>true if the configuration is read from the configuration file</returns>
		public static bool IsStandardConfiguration(string cfgName)
		{
			// Returns true only for names that GetConfiguration reads with
			// ConfigurationManager.GetSection. Keep these checks in the same order as that method.
			if (string.IsNullOrEmpty(cfgName)) return false;
			// Check if internal configuration
			if (SharepointConfigurationResolver.IsInternal(cfgName)) return false;
			// Check if xml tha configuration it's an XmlConfiguration
			if (cfgName.StartsWith("<")) return false;
			return true;
		}

		/// <summary>
		/// Create an <see cref="BrineRia.SharePointExtensions.AccessConfiguration"/> object
		/// from configured credentials.
		/// </summary>
		/// <param name="cfgName">Data source name (described below).</param>
		/// <returns>AccessConfiguration object.</returns>
		/// <remarks>
		/// <para>First we check if the configuration is a configuration stored in SharePoint;
		///	such a configuration is cached.
		///	Next try to get a complex configuration (Xml) if configuration begin with '&lt;'.
		///	Finaly we look into the configuration section with the given name.
		///	</para>
		/// </remarks>
		public static AccessConfiguration GetConfiguration(string cfgName)
		{				
			AccessConfiguration cfg = null;
			if (cfgName != null && cfgName.Length > 0) {
				// Try to load from SharePoint
				if (SharepointConfigurationResolver.IsInternal(cfgName)) {
					// The internal check comes first, so a name that is internal and also starts
					// with "<" takes the SharePoint path.
					SPWeb currentWeb = SharePointContext.GetCurrentWeb(true);
					// The cache key is built from the current web and the name, so the same name
					// is resolved and cached separately for each web.
					cfg = CacheUtility.GetCachedObject(SharepointConfigurationResolver.GetConfigId(currentWeb, cfgName)) as AccessConfiguration;
					if (cfg == null) {
						if (s_log.IsDebugEnabled)
							s_log.Debug(string.Format("Creating SharePoint Access Configuration {0}.", cfgName));
						XmlNode node = SharepointConfigurationResolver.ResolveXml(currentWeb, cfgName);
						// If no node resolves, cfg stays null. AddCachedObject ignores null, so
						// the lookup is repeated on every call.
						if (node != null) cfg = AccessConfiguration.CreateFromXml(node);
						// Add to cache
						CacheUtility.AddCachedObject(SharepointConfigurationResolver.GetConfigId(currentWeb, cfgName), cfg);
					}
				} else if (cfgName.StartsWith("<")) {
					// Try an in-line XmlConfiguration.
					try {
						XmlDocument doc = new XmlDocument();
						doc.LoadXml(cfgName);
						cfg = AccessConfiguration.CreateFromXml(doc.DocumentElement);
					} catch (Exception x) {					
						// Any parse or decryption failure is wrapped, with the original kept as
						// the inner exception.
						throw new ApplicationException(string.Format("Could not parse access configuration '{0}'.", cfgName), x);
					}
				} else {
					// Try to load it from the web.config
					cfg = (AccessConfiguration)ConfigurationManager.GetSection(cfgName);
				}
			}
			// Null when cfgName is null or empty, when no SharePoint node resolves, or when
			// GetSection finds no section. A section handler returning another type throws
			// InvalidCastException.
			return cfg;
		}		

		// Summary:
		//		Creates an access configuration from a farm property
		// Parameters:
		//		- farmProperty (IN):farm bag property
		// Return:AccessConfiguration object or null
		/// <summary>
		/// Creates an access configuration from a farm property
		/// </summary>
		/// <param name="farmProperty">farm bag property</param>
		/// <returns>AccessConfiguration object or null</returns>
		public static AccessConfiguration GetConfigurationFromFarm(string farmProperty)
		{
			return GetConfigurationFromFarm(SPFarm.Local, farmProperty);
		}

		/// <summary>
		/// Creates an access configuration from a farm property
		/// </summary>
		/// <param name="farm">the farm</param>
		/// <param name="farmProperty">farm bag property</param>
		/// <returns>AccessConfiguration object or null</returns>
		public static AccessConfiguration GetConfigurationFromFarm(SPFarm farm, string farmProperty)
		{
			// get from farm property bag
			object propertyValue = farm.Properties[farmProperty];

			if (propertyValue == null)
				return null;
			// The property must hold XML as a string. Another type throws InvalidCastException,
			// and an empty string yields null.
			return AccessConfiguration.CreateFromXml((string)propertyValue);
		}

		// Summary:
		//		GetConfigurationFromWebApplication
		// Parameters:
		//		- webapp (IN):web application
		//		- farmProperty (IN):web application bag property
		// Return:AccessConfiguration object or null
		/// <summary>
		/// GetConfigurationFromWebApplication
		/// </summary>
		/// <param name="webapp">web application</param>
		/// <param name="farmProperty">web application bag property</param>
		/// <returns>AccessConfiguration object or null</returns>
		public static AccessConfiguration GetConfigurationFromWebApplication(SPWebApplication webapp, string farmProperty)
		{
			// A null web application returns null. The farm overload instead dereferences farm
			// directly, so it needs a non-null farm.
			if (webapp == null)
				return null;

			// get from web application property bag
			object propertyValue = webapp.Properties[farmProperty];

			if (propertyValue == null)
				return null;
			return AccessConfiguration.CreateFromXml((string)propertyValue);
		}
	
		// Summary:
		//		Create credentials.
		// Parameters:
		//		- cfg (IN):Access configuration
		//		- useDefault (IN):to use the CredentialCache to get default network credentials
		/// <summary>
		/// Create credentials
		/// </summary>
		/// <param name="cfg">Access configuration</param>
		/// <returns>New credentials</returns>
		public static ICredentials CreateCredentials(AccessConfiguration cfg)
		{
			return CreateCredentials(cfg, true);
		}

		/// <summary>
		/// Create credentials
		/// </summary>
		/// <param name="cfg">Access configuration</param>
		/// <param name="useDefault">to use the CredentialCache to get default network credentials</param>
		/// <returns>New credentials</returns>
		public static ICredentials CreateCredentials(AccessConfiguration cfg, bool useDefault)
		{
			// read credentials
			ICredentials credentials = null;
			// useDefault only matters when cfg is null. With useDefault false, the result is null.
			if (cfg != null) {
				if (s_log.IsDebugEnabled)
					s_log.Debug(string.Format("Creating Credentials for {0}.", cfg.FullUser));
				// An empty user yields DefaultCredentials even when useDefault is false.
				if (cfg.User == null || cfg.User.Length==0) {
					// No user, then use default
					credentials = CredentialCache.DefaultCredentials;
				} else if (cfg.Domain != null && cfg.Domain.Length > 0) {
					// Domain speciffied
					credentials = new NetworkCredential(cfg.User, cfg.Password, cfg.Domain);
				} else {
					// User and password
					credentials = new NetworkCredential(cfg.User, cfg.Password);
				}
			} else if (useDefault) {
				if (s_log.IsDebugEnabled)
					s_log.Debug(string.Format("Using Default Credentials."));
				credentials = CredentialCache.DefaultCredentials;
			}
			return credentials;
		}

		/// <summary>
		/// Impersonate User according to the given configuration (or process identity if none).
		/// </summary>
		/// <param name="cfg">Configuration</param>
		/// <returns>A handle to the connection</returns>
		/// <remarks>
		/// Specifying a "*" (asterisk) as the user will revert though to the original system
		/// 	user (commonly the HTTP user) for all the current threads.
		/// </remarks>
		public static WindowsImpersonationContext Impersonate(AccessConfiguration cfg)
		{
			// Returns null when cfg or its user is empty. UndoImpersonate accepts null, so callers
			// can pass the result straight to it.
			WindowsImpersonationContext wic = null;
			// If user set... impersonate
			if (cfg != null && cfg.User != null && cfg.User.Length > 0) {
				// Impersonate revert to system account, disable Impersonate
				if (cfg.User == "*") {
					// Revert to system account
					if (s_log.IsDebugEnabled)
						s_log.Debug(string.Format("Revert to System Account."));
					// Undoing the returned context restores whatever impersonation was active
					// before the revert.
					wic = SuspendImpersonate();
				} else {
					// CreateIdentity throws when logon fails, so a bad account surfaces here as an
					// exception rather than a null context.
					WindowsIdentity wi = CreateIdentity(cfg.User, cfg.Domain, cfg.Password);
					if (wi != null) {
						// Impersonate as configured user.
						wic = wi.Impersonate();
						WindowsIdentity.GetCurrent().Impersonate();
					}
				}
			}
			return wic;
		}

		/// <summary>
		/// Undo Impersonation
		/// </summary>
		/// <param name="wic">Impersonate context</param>
		public static void UndoImpersonate(WindowsImpersonationContext wic)
		{
			if (wic != null) {
				wic.Undo();
			}
		}

		/// <summary>
		/// Suspend Impersonation to return to systen user
		/// </summary>
		/// <returns>Suspend Impersonate context</returns>
		public static WindowsImpersonationContext SuspendImpersonate()
		{
			WindowsImpersonationContext wic = null;
			// Impersonating a zero token reverts the thread to the process identity. Undo on the
			// returned context restores the previous identity.
			wic = WindowsIdentity.Impersonate(new IntPtr(0));
			return wic;
		}

		/// <summary>
		/// Create an impersonated identitu
		/// </summary>
		/// <param name="cfg">Access configuration</param>
		/// <returns>Impersonated identity</returns>
		public static WindowsIdentity CreateIdentity(AccessConfiguration cfg)
		{
			// cfg must not be null; it is dereferenced without a check.
			return CreateIdentity(cfg.User, cfg.Domain, cfg.Password);
		}

		/// <summary>
		/// Create an impersonated identitu
		/// </summary>
		/// <param name="user">User account</param>
		/// <param name="domain">User domain</param>
		/// <param name="password">User password</param>
		/// <returns>Impersonated identity</returns>
		public static WindowsIdentity CreateIdentity(string user, string domain, string password)
		{
			// Gets the token
			IntPtr accessToken = new System.IntPtr(0);
			// Gets the AccessToken
			accessToken = IntPtr.Zero;
			// Tries to get the user accessToken
			if (s_log.IsDebugEnabled)
				s_log.Debug(string.Format("LogonUser '{0}' in Domain '{1}'.", user, domain));
			// These constants are passed as LogonUser's logon type and logon provider arguments.
			bool loggedIn = LogonUser(user, domain, password, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, ref accessToken);
			if (!loggedIn) {
				// The Win32 error must be read directly after LogonUser, before another call can
				// overwrite it. SetLastError=true on the declaration is what preserves it.
				int lastError = Marshal.GetLastWin32Error();
				string strError = string.Empty;
				switch (lastError) {
					case 1314:	// 0x522
						strError = "LogonUser failed: A required privilege is not held by the client.";
						break;
					case 1326:	// 0x52E
						strError = "LogonUser failed: User Name or Password is not correct.";
						break;
					case 1327: 
						strError =  "user account restriction. Possible reasons are blank passwords not allowed, logon hour restrictions, or a policy restriction has been enforced.";
						break;
					case 1328: 
						strError =  "LogonUser failed: account logon time restriction violation.";
						break;
					case 1329: 
						strError =  "LogonUser failed: user not allowed to log on to this computer.";
						break;
					case 1330: 
						strError =  "LogonUser failed: the specified account password has expired.";
						break;
					case 1331: 
						strError =  "LogonUser failed: account currently disabled.";
						break;
					default:
						strError =  string.Format("LogonUser failed: Unknown Error {0}", lastError);
						break;
				}
				// Every failed logon throws a plain Exception carrying the chosen message, and no
				// identity is returned.
				throw new Exception(strError);
			} // if
			else {
				if (s_log.IsDebugEnabled)
					s_log.Debug("Created user token: " + accessToken);
			} // if
			// Create new Identity
			WindowsIdentity wiFin = new WindowsIdentity(accessToken);
			// And close accesstoken
			CloseHandle(accessToken);
			return wiFin;
		}

		#region LOGONUSER
		// logon types and providers
		private const int LOGON32_LOGON_NETWORK = 3;
		/// <summary>
		/// The values passed to LogonUser as dwLogonType and dwLogonProvider.
		/// </summary>
		private const int LOGON32_PROVIDER_DEFAULT = 0;
		// funcion proveniente de kernel en C
	    [DllImport("advapi32.dll", SetLastError=true)]
	    private static extern bool LogonUser(string lpszUsername,
	        string lpszDomain, string lpszPassword,
	        int dwLogonType, int dwLogonProvider, ref IntPtr phToken);
		// cierre de puerta
	    [DllImport("kernel32.dll", CharSet = CharSet.Auto)] 
	    private extern static bool CloseHandle(IntPtr handle);
		// quitar impersonacion
		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool RevertToSelf();
		#endregion
		#region LOGGER
	    private static ILog s_log = LogFactory.GetLogger(typeof(AccessUtility));
		#endregion
	}
}
