// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
// (The secure store contracts of Microsoft.BusinessData, which SharePoint's Secure Store Service implements; its
// stand-in is stubs/Microsoft.Office.SecureStoreService.)
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security;

namespace Microsoft.BusinessData.Infrastructure.SecureStore
{
    /// <summary>
    /// A secure store: credentials by target application id.
    /// </summary>
    public interface ISecureStoreProvider
    {
        ISecureStoreProviderInformation ProviderInformation { get; }

        SecureStoreCredentialCollection GetCredentials(string appId);
    }

    /// <summary>
    /// Who made a secure store provider.
    /// </summary>
    public interface ISecureStoreProviderInformation
    {
        string Vendor { get; }

        string Version { get; }

        string AssemblyName { get; }
    }

    /// <summary>
    /// One credential of a target application.
    /// </summary>
    public interface ISecureStoreCredential : IDisposable
    {
        SecureStoreCredentialType CredentialType { get; }

        SecureString Credential { get; }
    }

    /// <summary>
    /// The credentials of a target application.
    /// </summary>
    public sealed partial class SecureStoreCredentialCollection : IEnumerable<ISecureStoreCredential>, IDisposable
    {
        private readonly List<ISecureStoreCredential> m_credentials;

        public SecureStoreCredentialCollection(IList<ISecureStoreCredential> credentials)
        {
            m_credentials = new List<ISecureStoreCredential>(credentials);
        }

        public ISecureStoreCredential this[int index]
        {
            get { return m_credentials[index]; }
        }

        public int Count
        {
            get { return m_credentials.Count; }
        }

        public void Dispose()
        {
            foreach (ISecureStoreCredential credential in m_credentials)
            {
                credential.Dispose();
            }
        }

        public IEnumerator<ISecureStoreCredential> GetEnumerator()
        {
            return m_credentials.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public enum SecureStoreCredentialType
    {
        UserName = 0,
        Password = 1,
        Pin = 2,
        Key = 3,
        Generic = 4,
        WindowsUserName = 5,
        WindowsPassword = 6,
        Certificate = 7,
        CertificatePassword = 8
    }
}
