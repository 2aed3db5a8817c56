/*
 * Round-trips a configuration value through each encryption method and checks that unprefixed
 * values pass through and that an unknown method fails. Also checks that the symmetric helper
 * depends on its key, that random passwords vary, and how proxy credentials are built from an
 * access configuration.
 */
namespace BrineRia.Common.Tests
{
    using System;
    using System.Net;
    using System.Security.Cryptography;
    using System.Web.Services.Protocols;
    using BrineRia.Common.Security;
    using Xunit;

    /// <remarks>One collection with the other library tests: Mono (arm64) crashes now and then when they run in parallel.</remarks>
    [Collection("BrineRia.Common library")]
    public class SecurityTests
    {
        [Theory]
        [InlineData("crypt")]
        [InlineData("dpuser")]
        [InlineData("dpmachine")]
        public void SecureConfigurationRoundTrip(string method)
        {
            // The output is "method:" plus the encrypted text. Decrypt reads the method from that
            // prefix, or, given the text without it, from its third argument. The non-ASCII 'ö'
            // checks that the encoding survives the round trip.
            string encrypted = SecureConfigurationUtility.Encrypt("p@ss wörd", method);
            Assert.StartsWith(method + ":", encrypted);
            Assert.DoesNotContain("p@ss", encrypted);
            Assert.Equal("p@ss wörd", SecureConfigurationUtility.Decrypt(encrypted));
            Assert.Equal("p@ss wörd", SecureConfigurationUtility.Decrypt(encrypted.Substring(method.Length + 1), null, method));
        }

        [Theory]
        [InlineData("http://server/sites/a")]
        [InlineData("plain value")]
        public void DecryptKeepsPlainValues(string value)
        {
            // A value without a method prefix comes back unchanged, including one whose "http:"
            // holds a colon.
            Assert.Equal(value, SecureConfigurationUtility.Decrypt(value));
        }

        [Fact]
        public void EncryptUnknownMethod()
        {
            // "rot13" is not one of the methods, so Encrypt throws CryptException instead of
            // returning text.
            Assert.Throws<CryptException>(() => SecureConfigurationUtility.Encrypt("x", "rot13"));
        }

        [Fact]
        public void SymmetricKeyMatters()
        {
            SymmetricEncryptionHelper helper = new SymmetricEncryptionHelper();
            string farmKey = Guid.NewGuid().ToString("N");
            string first = helper.EncryptData(farmKey, "secret");
            // The same text under the same key encrypts differently each time, yet the first
            // result still decrypts.
            Assert.NotEqual(first, helper.EncryptData(farmKey, "secret"));
            Assert.Equal("secret", helper.DecryptData(farmKey, first));
            // another key gives a padding error, or (about once in 256 tries) a valid padding over other bytes
            string other;
            try
            {
                other = helper.DecryptData(Guid.NewGuid().ToString("N"), first);
            }
            catch (CryptographicException)
            {
                // Null stands for the failed decryption, so the single assert below covers both
                // outcomes.
                other = null;
            }
            Assert.NotEqual("secret", other);
        }

        [Fact]
        public void RandomPassword()
        {
            string password = RandomPasswordGenerator.Generate(16);
            Assert.Equal(16, password.Length);
            // Two 16-character results are expected to differ.
            Assert.NotEqual(password, RandomPasswordGenerator.Generate(16));
        }

        /// <summary>
        /// A minimal SOAP client gives Authenticate a real object on which to set Credentials and
        /// PreAuthenticate.
        /// </summary>
        [System.Web.Services.WebServiceBinding(Name = "Proxy", Namespace = "urn:test")]
        public sealed class Proxy : SoapHttpClientProtocol
        {
        }

        [Theory]
        [InlineData("windows", "CORP", false)]
        [InlineData("basic", "", true)]
        public void AuthenticationFromConfig(string type, string domain, bool preAuthenticate)
        {
            // "windows" keeps the CORP domain and does not preauthenticate, while "basic" empties
            // the domain and sets PreAuthenticate.
            AccessConfiguration config = AccessConfiguration.Create("CORP", "svc", "pw", type);
            Proxy proxy = new Proxy();
            AuthenticationFactory.CreateFromConfig(config, AuthenticationMode.Default).Authenticate(proxy);
            NetworkCredential credential = (NetworkCredential)proxy.Credentials;
            Assert.Equal("svc", credential.UserName);
            Assert.Equal(domain, credential.Domain);
            Assert.Equal(preAuthenticate, proxy.PreAuthenticate);
        }
    }
}
