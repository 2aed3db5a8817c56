// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
// (A credential of the secure store contracts of Microsoft.BusinessData.)
using System.Security;

namespace Microsoft.BusinessData.Infrastructure.SecureStore
{
    /// <summary>
    /// One credential (user name, password, ...) of a target application.
    /// </summary>
    public sealed class SecureStoreCredential : ISecureStoreCredential
    {
        private readonly SecureString m_credential;
        private readonly SecureStoreCredentialType m_type;

        public SecureStoreCredential(SecureString credential, SecureStoreCredentialType credentialType)
        {
            m_credential = credential;
            m_type = credentialType;
        }

        public SecureStoreCredentialType CredentialType
        {
            get { return m_type; }
        }

        public SecureString Credential
        {
            get { return m_credential; }
        }

        public void Dispose()
        {
            m_credential.Dispose();
        }
    }
}
