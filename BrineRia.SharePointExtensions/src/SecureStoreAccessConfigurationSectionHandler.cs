/*
 * Turns a configuration section that names a secure store application into an AccessConfiguration
 * holding a user name and password. Create reads the application attribute and passes it to
 * GetCredentialsFromSecureStoreService, which obtains a provider through
 * TryGetSecureStoreProvider; the provider is created by reflection on the first successful attempt
 * and then kept in a static field for all later calls. Fetched credentials are converted from
 * SecureString to plain strings before CreateBasic is called. A missing node or attribute, or an
 * unavailable provider, yields null.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security.Authentication;
using System.Xml;

using Microsoft.BusinessData.Infrastructure.SecureStore;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions
{
    public sealed class SecureStoreAccessConfigurationSectionHandler : IConfigurationSectionHandler
    {
        private static ILog s_log = LogFactory.GetLogger(typeof(SecureStoreAccessConfigurationSectionHandler));

        /// <summary>
        /// Full name of the assembly loaded at run time by TryCreateSecureStoreProvider;
        /// SsoTypeName is the factory type looked up in it.
        /// </summary>
        private static string SsoAssemblyName = "Microsoft.Office.SecureStoreService, Version=16.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c";
        private static string SsoTypeName = "Microsoft.Office.SecureStoreService.Server.SecureStoreProviderFactory";

        // Keep track of SecureStoreHost object for later use.
        private static Microsoft.BusinessData.Infrastructure.SecureStore.ISecureStoreProvider s_secureStoreHost = null;

        /// <summary>
        /// Called by the configuration system with the section's XML node; returns null when the
        /// node or its application attribute is absent.
        /// </summary>
        public object Create(object parent, object context, System.Xml.XmlNode node)
        {
            AccessConfiguration config = null;

            if (node != null)
            {
                string sApplication = GetAttributeValue(node.Attributes, "application", null);

                if (sApplication != null)
                {
                    config = GetCredentialsFromSecureStoreService(sApplication);
                }
                else
                {
                    // oops, application configuration value was not found
                }
            }
            else
            {
                // oops, configuration file did not contain a node with our configuration section handler name
            }

            return config;
        }

        #region Static helper methods

        /// <summary>
        /// Returns defValue when the attribute is missing; Create passes null, so null means
        /// absent, while an empty value comes back as an empty string.
        /// </summary>
        private static string GetAttributeValue(XmlAttributeCollection attributeCollection, string attrName, string defValue)
        {
            string returnValue = defValue;

            XmlAttribute attr = (XmlAttribute) attributeCollection.GetNamedItem(attrName);

            if (attr != null)
            {
                returnValue = attr.Value;
            }

            return returnValue;
        }

        /// <summary>
        /// Returns null unless a provider is available and the credentials include a UserName or
        /// WindowsUserName entry.
        /// </summary>
        private static AccessConfiguration GetCredentialsFromSecureStoreService(string appId)
        {
            AccessConfiguration config = null;

            // Try to acquire the secure store provider object.
            Microsoft.BusinessData.Infrastructure.SecureStore.ISecureStoreProvider ssp;

            bool bRet = TryGetSecureStoreProvider(out ssp);

            if (bRet)
            {
                // Each stays null when no credential of the matching type is returned.
                string userID = null;
                string password = null;
                string password2 = null;

                // Retrieve the ICredentials object with the credentials from secure store.
                Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialCollection ssc = ssp.GetCredentials(appId);
                // Entries are matched by credential type; other types are ignored, and a later
                // entry of the same type overwrites an earlier one.
                foreach (ISecureStoreCredential credential in ssc)
                {
                    if (credential.CredentialType == SecureStoreCredentialType.UserName)
                    {
                        userID = ParseString(credential.Credential);
                    }
                    else if (credential.CredentialType == SecureStoreCredentialType.Password)
                    {
                        password = ParseString(credential.Credential);
                    }
                    else if (credential.CredentialType == SecureStoreCredentialType.WindowsUserName)
                    {
                        password2 = ParseString(credential.Credential);
                    }
                    else if (credential.CredentialType == SecureStoreCredentialType.WindowsPassword)
                    {
                        ParseString(credential.Credential);
                    }
                }

                if (password2 != null)
                {
                    config = AccessConfiguration.CreateBasic(userID, password);
                }
                else if (userID != null)
                {
                    config = AccessConfiguration.CreateBasic(userID, password);
                }
                else
                {
                    // Couldn't resolve access configuration
                }

            }
            else
            {
                // Couldn't resolve access configuration due to lack of ability to acquire secure store provider instance.
            }

            return config;
        }

        /// <summary>
        /// Copies the secure string into an unmanaged BSTR, reads it back as a managed string, and
        /// frees the BSTR in finally even if the read fails.
        /// </summary>
        private static string ParseString(System.Security.SecureString secureString)
        {
            string returnString = null;

            IntPtr bstr = IntPtr.Zero;

            try
            {
                bstr = Marshal.SecureStringToBSTR(secureString);
                returnString = Marshal.PtrToStringBSTR(bstr);
            }
            finally
            {
                Marshal.FreeBSTR(bstr);
            }

            return returnString;
        }

        /// <summary>
        /// Only a successful creation is cached, so after a failure each call tries again; once
        /// cached, the same provider instance goes to every caller.
        /// </summary>
        private static bool TryGetSecureStoreProvider(out Microsoft.BusinessData.Infrastructure.SecureStore.ISecureStoreProvider secureStoreProvider)
        {
            Microsoft.BusinessData.Infrastructure.SecureStore.ISecureStoreProvider cachedSsp;

            // s_secureStoreHost is static, so it is shared by every handler instance.
            if (s_secureStoreHost == null)
            {
                // We have no cached value for our secure store provider instance.  Try and acquire one.
                if (TryCreateSecureStoreProvider(out cachedSsp))
                {
                    // we successfully acquired a secure store provider instance.  Cache that value off and continue.
                    s_secureStoreHost = cachedSsp;
                }
            }

            // Return the cached value to the caller.
            secureStoreProvider = s_secureStoreHost;

            return secureStoreProvider != null;
        }

        // Use reflection to instantiate SecureStore Provider
        internal static bool TryCreateSecureStoreProvider(out Microsoft.BusinessData.Infrastructure.SecureStore.ISecureStoreProvider secureStoreProvider)
        {
            // Exceptions from loading, lookup or invocation are logged where they occur, rethrown,
            // and caught again by the outer handler, so this method reports failure only through
            // its false result.
            Assembly ssoAssembly = null;
            object ssProvider = null;

            secureStoreProvider = null;

            try
            {
                // Load Sso assembly
                try
                {
                    ssoAssembly = Assembly.Load(SsoAssemblyName);

                }
                catch (Exception e)
                {
                    s_log.Warn("Could not load SecureStore Provider: {0}", e);
                    throw;
                }

                try
                {
                    // GetType returns null for an unknown type name, in which case InvokeMember
                    // throws and the failure is handled like any other.
                    Type ssoType = ssoAssembly.GetType(SsoTypeName);

                    // Invokes the public static parameterless Create method of the factory type
                    // with no target instance.
                    ssProvider = ssoType.InvokeMember("Create", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, null, CultureInfo.InvariantCulture);

                }
                catch (Exception e)
                {
                    s_log.Warn("Invoking SecureStoreProviderFactory.Create via reflection failed: {0}", e);
                    throw;
                }

                // Dump the provider info on trace/info if we can.
                secureStoreProvider = ssProvider as Microsoft.BusinessData.Infrastructure.SecureStore.ISecureStoreProvider;

                // An object that does not implement ISecureStoreProvider became null in the cast
                // above, so the method returns false.
                if (secureStoreProvider != null)
                {
                    // Provider information is read for logging only; a failure is logged and does
                    // not change the result.
                    try
                    {
                        ISecureStoreProviderInformation storeProviderInfo = secureStoreProvider.ProviderInformation;

                        if (storeProviderInfo != null)
                        {
                            if (s_log.IsInfoEnabled)
                            {
                                s_log.Info(string.Format("CreateSecureStoreProvider: storeProviderInfo.Vendor: {0}, storeProviderInfo.Version: {1}, storeProviderInfo.AssemblyName: {2}", storeProviderInfo.Vendor, storeProviderInfo.Version, storeProviderInfo.AssemblyName));
                            }
                        }
                        else
                        {
                            if (s_log.IsInfoEnabled)
                            {
                                s_log.Info("CreateSecureStoreProvider: storeProviderInfo did not return provider information.");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        s_log.Warn("CreateSecureStoreProvider: Failed calling SsProviderInfo.", e);
                    }
                }
            }
            catch (Exception e)
            {
                // Reached for any failure rethrown above, leaving secureStoreProvider null.
                s_log.Warn("Failed acquiring ISecureStoreProvider instance: {0}", e);
            }

            return secureStoreProvider != null;
        }

        #endregion
    }

}
