using System;
using System.ComponentModel;
using System.Security.Principal;
using System.Web;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
    /// <summary>
    /// Site Setup Action
    /// </summary>
    [SetupAction("Site")]
    public sealed class SiteSetupAction : CompositeSetupAction {
        /// <summary>
        /// Initializes a new instance of the <see cref="SiteSetupAction"/> class.
        /// </summary>
        public SiteSetupAction() : base("Site") { }

        /// <summary>
        /// Gets or sets the URL property.
        /// </summary>
        /// <value>
        /// The URL property.
        /// </value>
        [Browsable(true)]
        public SetupProperty Url { get; set; }

        /// <summary>
        /// Gets or sets the title property.
        /// </summary>
        /// <value>
        /// The title property.
        /// </value>
        [Browsable(true)]
        public SetupProperty Title { get; set; }

        /// <summary>
        /// Gets or sets the template property.
        /// </summary>
        /// <value>
        /// The template property.
        /// </value>
        [Browsable(true)]
        public SetupProperty Template { get; set; }

        /// <summary>
        /// Gets or sets the language property.
        /// </summary>
        /// <value>
        /// The language property.
        /// </value>
        [Browsable(true)]
        public SetupProperty Language { get; set; }

        /// <summary>
        /// Gets or sets the description property.
        /// </summary>
        /// <value>
        /// The description property.
        /// </value>
        [Browsable(true)]
        public SetupProperty Description { get; set; }

        /// <summary>
        /// Gets or sets the owner property.
        /// </summary>
        /// <value>
        /// The owner property.
        /// </value>
        [Browsable(true)]
        public SetupProperty Owner { get; set; }

      #region Operation
      /// <summary>
      /// Executes the specified CTX.
      /// </summary>
      /// <param name="ctx">The CTX.</param>
      /// <returns></returns>
      protected override SetupActionResult ExecuteLoop(SetupContext ctx) {
            SPSite site = null;
            // Without a Url, the subactions run against the site already in the context. Having
            // neither a Url nor a context site is an error.
            var siteUrl = ctx.Eval(Url);
            if (string.IsNullOrEmpty(siteUrl)) {
                if (ctx.Site == null) {
                    throw new SetupException("Missing Url");
                }
                return ExecuteSubactionsUnsafe(ctx);
            }
            Uri url;

            Uri.TryCreate(siteUrl, UriKind.Absolute, out url);
            try {
                // An existing site is updated and a missing one is created. Either way the
                // subactions get a new context rooted at that site's root web.
                site = TryGetSite(ctx, url);
                if (site == null) {
                    site = CreateSite(ctx, url);
                } else {
                    UpdateSite(ctx, site);
                }
                var context = new SetupContext(ctx, site.RootWeb);

                return ExecuteSubactionsUnsafe(context);
            } finally {
                // This method owns the SPSite. It is disposed only after the subactions have
                // finished, so nothing from it may be used afterwards.
                if (site != null) {
                    site.Dispose();
                }
            }
        }

        private SPSite CreateSite(SetupContext ctx, Uri url) {
            SPSite site = null;
            var webApp = ctx.WebApplication;
            // When Language is not set, the server's global language LCID is used.
            uint lcid = ctx.Eval<uint>(Language, (uint)SPRegionalSettings.GlobalServerLanguage.LCID);
            string title = ctx.Eval(Title);
            string description = ctx.Eval(Description);

            const string DefaultSite = "STS#1";
            // The fallback applies only when Template evaluates to null. An empty string is passed
            // on as is.
            string template = ctx.Eval(Template) ?? DefaultSite;

            string owner = ctx.Eval(this.Owner);
            if (string.IsNullOrEmpty(owner)) {
                // With no configured owner, the identity the process runs under becomes the owner.
                // On claims web applications it is converted to a claims login first.
                owner = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            }
            if (webApp.UseClaimsAuthentication) {
                owner = PrincipalUtility.ConvertWindowToClaimsLogin(owner);
            }
            try {
                // Only the path of the URL goes to Sites.Add; ctx.WebApplication decides where the
                // site lives. The owner is passed as both login and name, with no email.
                site = webApp.Sites.Add(url.AbsolutePath, title, description, lcid, template, owner, owner, null);
            } catch (Exception ex) {
                ctx.Log.Error("Failed to create site");
                // The original exception is kept as the inner exception.
                throw new SetupException("Failed to create site", ex);
            }
            return site;
        }

        private SetupActionResult ExecuteSubactionsUnsafe(SetupContext ctx) {
            SetupActionResult result = null;
            // Every subaction runs inside UnsafeUpdates.Run for the context's site. The result is
            // captured from inside the delegate.
            UnsafeUpdates.Run(ctx.Site, delegate {
                result = ExecuteSubactions(ctx);
            });
            return result;
        }

        /// <summary>
        /// Only the root web's Title is synced for an existing site. A null Title leaves it
        /// unchanged, and the other properties apply only at creation.
        /// </summary>
        private bool UpdateSite(SetupContext ctx, SPSite site) {
            var dirty = false;
            var web = site.RootWeb;

            var title = ctx.Eval(Title);
            if (title != null && web.Title != title) {
                web.Title = title;
                dirty = true;
            }

            if (dirty) {
                UnsafeUpdates.Restore(web, delegate {
                    web.Update();
                });
            }
            return dirty;
        }

        private SPSite TryGetSite(SetupContext ctx, Uri siteUri) {
            // Existence is checked first, so a missing site yields null instead of failing in the
            // SPSite constructor.
            if (!SPSite.Exists(siteUri)) {
                return null;
            }
            return new SPSite(siteUri.AbsoluteUri);
        }

        private static void SetValidatedFormDigest() {
            if (HttpContext.Current != null) {
                HttpContext.Current.Items["FormDigestValidated"] = true;
            }
        }
        #endregion

    }
}
