// Stand-in for SharePoint's Secure Store Service (Microsoft.Office.SecureStoreService.dll): the credentials of each
// target application are kept in memory for the life of the AppDomain, where the service keeps them in its database.
using System;
using System.Collections.Generic;
using System.Security;
using Microsoft.BusinessData.Infrastructure.SecureStore;

namespace Microsoft.Office.SecureStoreService.Server
{
    /// <summary>
    /// Hands out the secure store of the farm.
    /// </summary>
    public static class SecureStoreProviderFactory
    {
        private static readonly SecureStoreProvider s_provider = new SecureStoreProvider();

        public static ISecureStoreProvider Create()
        {
            return s_provider;
        }
    }

    /// <summary>
    /// The credentials of the target applications, by application id.
    /// </summary>
    public sealed class SecureStoreProvider : ISecureStoreProvider, ISecureStoreProviderInformation
    {
        private readonly Dictionary<string, List<ISecureStoreCredential>> m_applications = new Dictionary<string, List<ISecureStoreCredential>>(StringComparer.OrdinalIgnoreCase);

        public ISecureStoreProviderInformation ProviderInformation
        {
            get { return this; }
        }

        public string Vendor
        {
            get { return "SharePoint stand-in"; }
        }

        public string Version
        {
            get { return GetType().Assembly.GetName().Version.ToString(); }
        }

        public string AssemblyName
        {
            get { return GetType().Assembly.FullName; }
        }

        /// <summary>
        /// Copies of the credentials of the target application; throws when there is no such application.
        /// </summary>
        public SecureStoreCredentialCollection GetCredentials(string appId)
        {
            lock (m_applications)
            {
                List<ISecureStoreCredential> credentials;
                if (appId == null || !m_applications.TryGetValue(appId, out credentials))
                {
                    throw new InvalidOperationException("The target application '" + appId + "' does not exist in the secure store.");
                }
                return new SecureStoreCredentialCollection(credentials.ConvertAll(Copy));
            }
        }

        /// <summary>
        /// Sets the credentials of the target application (making the application if it is new).
        /// </summary>
        public void SetCredentials(string appId, SecureStoreCredentialCollection credentials)
        {
            List<ISecureStoreCredential> copies = new List<ISecureStoreCredential>(credentials).ConvertAll(Copy);
            lock (m_applications)
            {
                m_applications[appId] = copies;
            }
        }

        private static ISecureStoreCredential Copy(ISecureStoreCredential credential)
        {
            return new SecureStoreCredential(credential.Credential.Copy(), credential.CredentialType);
        }
    }
}
