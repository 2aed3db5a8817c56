using System;

namespace BrineRia.Common.Security
{
    /// <summary>
    /// An account to access a remote service with.
    /// </summary>
    public sealed class AccessConfiguration
    {
        private string m_domain;
        private string m_user;
        private string m_password;
        private string m_type;

        /// <summary>
        /// Private, so instances come only from Create.
        /// </summary>
        private AccessConfiguration()
        {
        }

        /// <summary>
        /// Creates the configuration; <paramref name="type"/> is "windows" (default), "basic" or "none".
        /// </summary>
        public static AccessConfiguration Create(string domain, string user, string password, string type)
        {
            AccessConfiguration config = new AccessConfiguration();
            config.m_domain = domain;
            config.m_user = user;
            config.m_password = password;
            // The type is kept as given, null and any casing included. AuthenticationFactory
            // lower-cases it and treats anything but "none" and "basic" as windows.
            config.m_type = type;
            return config;
        }

        /// <summary>
        /// The user's domain; may be empty.
        /// </summary>
        public string Domain
        {
            get { return m_domain; }
        }

        /// <summary>
        /// The user name; empty for the process's own account.
        /// </summary>
        public string User
        {
            get { return m_user; }
        }

        /// <summary>
        /// The password.
        /// </summary>
        public string Password
        {
            get { return m_password; }
        }

        /// <summary>
        /// The kind of authentication: "windows", "basic" or "none".
        /// </summary>
        public string Type
        {
            get { return m_type; }
        }
    }
}
