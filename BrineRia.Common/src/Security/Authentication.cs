using System;
using System.Net;
using System.Web.Services.Protocols;

namespace BrineRia.Common.Security
{
    /// <summary>
    /// How <see cref="AuthenticationFactory"/> chooses the credentials.
    /// </summary>
    public enum AuthenticationMode
    {
        /// <summary>
        /// As the access configuration says; the process's own credentials without one.
        /// </summary>
        Default
    }

    /// <summary>
    /// Credentials to apply to a web service proxy.
    /// </summary>
    public sealed class Authentication
    {
        private readonly ICredentials m_credentials;
        private readonly bool m_preAuthenticate;

        internal Authentication(ICredentials credentials, bool preAuthenticate)
        {
            m_credentials = credentials;
            m_preAuthenticate = preAuthenticate;
        }

        /// <summary>
        /// Sets the credentials of <paramref name="service"/>.
        /// </summary>
        public void Authenticate(SoapHttpClientProtocol service)
        {
            // Replaces any credentials the proxy already had.
            service.Credentials = m_credentials;
            service.PreAuthenticate = m_preAuthenticate;
        }
    }

    /// <summary>
    /// Creates <see cref="Authentication"/>s.
    /// </summary>
    public static class AuthenticationFactory
    {
        /// <summary>
        /// The process's own (default) credentials.
        /// </summary>
        public static Authentication Create(AuthenticationMode mode)
        {
            // The mode is not read. Every call gives the default credentials without
            // pre-authentication.
            return new Authentication(CredentialCache.DefaultCredentials, false);
        }

        /// <summary>
        /// Credentials from <paramref name="config"/>: type "none" sends none, "basic" sends user and password with the
        /// first request, otherwise (windows) user, password and domain; without a user the default credentials.
        /// </summary>
        public static Authentication CreateFromConfig(AccessConfiguration config, AuthenticationMode mode)
        {
            // Compared case-insensitively. A null type counts as windows.
            string type = config.Type == null ? string.Empty : config.Type.ToLowerInvariant();
            if (type == "none")
            {
                // Checked before the user, so "none" sends no credentials even when a user is set.
                return new Authentication(null, false);
            }
            if (string.IsNullOrEmpty(config.User))
            {
                return Create(mode);
            }
            if (type == "basic")
            {
                // PreAuthenticate sends the Basic header with the first request instead of waiting
                // for a 401 challenge.
                return new Authentication(new NetworkCredential(config.User, config.Password), true);
            }
            return new Authentication(new NetworkCredential(config.User, config.Password, config.Domain), false);
        }
    }
}
