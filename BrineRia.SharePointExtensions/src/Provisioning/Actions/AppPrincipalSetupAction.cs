/*
 * Registers an external app principal on the context web and then runs child actions against it.
 * ExecuteLoop delegates to AddPrincipal and turns any failure into a SetupException naming the app
 * id and the web URL. AddPrincipal evaluates the configured properties, looks the principal up by
 * id, and creates it only when it is absent. Creation uses the given client secret or a freshly
 * generated random one, with a credential valid for one year. The children then run with the
 * principal as their subobject, and their result is combined with the creation result.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("AppPrincipal")]
    public sealed class AppPrincipalSetupAction : CompositeSetupAction
    {
        public AppPrincipalSetupAction()
            : base("AppPrincipal")
        {
        }

        /// <summary>
        /// Evaluated into the app principal identifier that both lookup and creation use, so a
        /// rerun with the same id finds the existing principal.
        /// </summary>
        [Browsable(true)]
        public SetupProperty AppId { get; set; }

        [Browsable(true)]
        public SetupProperty AppTitle { get; set; }

        /// <summary>
        /// A comma-separated list of realms or URLs; URLs are reduced to their authority by
        /// ParseCommaSeparatedEndpointAuthorities.
        /// </summary>
        [Browsable(true)]
        public SetupProperty AppRealm { get; set; }
        
        [Browsable(true)]
        public SetupProperty RedirectUri { get; set; }

        /// <summary>
        /// Optional: when it evaluates to null, a random secret is generated. The secret is used
        /// only when the principal is created.
        /// </summary>
        [Browsable(true)]
        public SetupProperty ClientSecret { get; set; }
       
        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPWeb web = ctx.Web;
            SetupActionResult res = null;
            string appId = null;
            
            try
            {
                // appId is an out parameter, so the catch block can name the id even when creation
                // fails after evaluation; it stays null if evaluating it threw.
                res = this.AddPrincipal(ctx, out appId);

            }
            catch (Exception ex)
            {
                throw new SetupException($"Creating App with ID '{appId}' in site {web.Url} failed.", ex);
            }
            return res;
        }

        private SetupActionResult AddPrincipal(SetupContext ctx, out string appId)
        {
            SPWeb web = ctx.Web;
            var mgr = SPAppPrincipalManager.GetManager(web);
            appId = ctx.Eval(this.AppId);
            var appTitle = ctx.Eval(this.AppTitle);
            var appRealm = ctx.Eval(this.AppRealm);
            var appSecret = ctx.Eval(this.ClientSecret);
            var redirectUri = ctx.Eval(this.RedirectUri);
            var authorities = ParseCommaSeparatedEndpointAuthorities(appRealm);
            SPAppPrincipal principal;
            SetupActionResult act = null;
            SPAppPrincipalName name = SPAppPrincipalName.CreateFromAppPrincipalIdentifier(appId);
            // Lookup is by identifier in the external identity provider. An existing principal
            // keeps its current secret, title and realms, since nothing below updates it.
            principal = mgr.LookupAppPrincipal(SPAppPrincipalIdentityProvider.External, name);
            if (principal == null)
            {
                SecureString symmetricKey;
                if (appSecret == null)
                {
                    symmetricKey = GenerateSecret(32);
                }
                else
                {
                    symmetricKey = ToSecureString(appSecret);
                }
                // The credential is valid from the moment of creation for one year, both ends in
                // UTC.
                var credential = SPAppPrincipalCredential.CreateFromSymmetricKey(symmetricKey, DateTime.UtcNow, DateTime.UtcNow.AddYears(1));
                var creationParams = new SPExternalAppPrincipalCreationParameters(appId, appTitle, authorities, credential);
                // Only a non-empty redirect URI is added. An invalid URI string throws
                // UriFormatException, which ExecuteLoop turns into a SetupException.
                if (!string.IsNullOrEmpty(redirectUri)) creationParams.RedirectAddresses.Add(new Uri(redirectUri));
                principal = mgr.CreateAppPrincipal(creationParams);
                ctx.Log.Info($"AppPrincipal {appId} created.");
                act = SetupActionResult.Create(true, $"AppPrincipal {appId} created");
            }
            else
            {
                ctx.Log.Info($"AppPrincipal {appId} already exists.");
                act = SetupActionResult.Create(false);
            }
            // The children run for both new and existing principals, so their settings are
            // reapplied on every run.
            if (principal != null)
            {
                act = SetupActionResult.Combine(act, this.ExecuteSubactionsForObject(ctx, principal));
            }
            
            return act;

        }

        private static XElement CreatePermissionsXElement(string permissionsXml)
        {
            var xml = string.Format(CultureInfo.InvariantCulture, @"<App xmlns=""http://schemas.microsoft.com/sharepoint/2012/app/manifest"" ProductID=""{{af7895ca-b63d-407d-bfef-445bfb3da193}}"" Version=""1.0.0.0"" SharePointMinVersion=""15.0.0.0"" Name=""Sample"">
<Properties>
    <StartPage>http://sample.com</StartPage>
    <Title>Sample</Title>
</Properties>
{0}
</App>
", permissionsXml);
            XDocument document = XDocument.Parse(xml);
            XElement element = document.Root.
            Element("{http://schemas.microsoft.com/sharepoint/2012/app/manifest}AppPermissionRequests");
            // If the payload does not have Permissions node,
            // create one
            if (element == null)
            {
                xml = string.Format(CultureInfo.InvariantCulture, @"<App xmlns=""http://schemas.microsoft.com/sharepoint/2012/app/manifest"" ProductID=""{{af7895ca-b63d-407d-bfef-445bfb3da193}}"" Version=""1.0.0.0"" SharePointMinVersion=""15.0.0.0"" Name=""Sample"">
<Properties>
    <StartPage>http://sample.com</StartPage>
    <Title>Sample</Title>
</Properties>
{0}
</App>
", "<AppPermissionRequests/>");
                document = XDocument.Parse(xml);
                element = document.Root.
                    Element("{http://schemas.microsoft.com/sharepoint/2012/app/manifest}AppPermissionRequests");
            }
            return element;
        }


        /// <summary>
        /// Fills length random bytes from a cryptographic generator and returns their Base64 text
        /// as a read-only SecureString; 32 bytes give a 44-character secret.
        /// </summary>
        private static SecureString GenerateSecret(int length)
        {
            SecureString ret;
            using (RandomNumberGenerator cryptoRNG = RandomNumberGenerator.Create())
            {
                byte[] symmetricKey = new byte[length];
                cryptoRNG.GetBytes(symmetricKey);
                string base64String = Convert.ToBase64String(symmetricKey);
                ret = ToSecureString(base64String);
            }

            return ret;
        }
        /// <summary>
        /// Copies the string into a SecureString one character at a time and seals it read-only;
        /// null input returns null rather than an empty secure string.
        /// </summary>
        private static SecureString ToSecureString(string strIn)
        {
            if (strIn == null) return null;
            SecureString ret = new SecureString();
            for (int index = 0; index < strIn.Length; index++)
            {
                char c = strIn[index];
                ret.AppendChar(c);
            }

            ret.MakeReadOnly();
            return ret;
        }
        private static List<string> ParseCommaSeparatedEndpointAuthorities(string value)
        {
            var endpointAuthorities = new List<string>();

            if (!String.IsNullOrEmpty(value))
            {
                string[] authorityArray = value.Split(',');

                foreach (var authority in authorityArray)
                {
                    var trimmedAuthority = authority.Trim();
                    if (!String.IsNullOrEmpty(trimmedAuthority))
                    {
                        endpointAuthorities.Add(
                            GetEndpointAuthorityFromUrlOrEndpointAuthority(trimmedAuthority));
                    }
                }
            }

            return endpointAuthorities;
        }
        internal static string GetEndpointAuthorityFromUrlOrEndpointAuthority(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentNullException("value");
            }

            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Uri url = new Uri(value, UriKind.Absolute);
                return url.Authority;
            }
            return value;

        }
    }
}
