/*
 * Defines the mail service configuration section read by MailService under the name in
 * ConfigurationSectionName: a default provider name and a collection of provider settings. Both
 * properties are registered in the constructor, read through their ConfigurationProperty objects,
 * and default to null.
 */
using System.Configuration;
using System.Web;

namespace BrineRia.SharePointExtensions.Mail
{
    /// <summary>
    /// Represents the mail service configuration section .
    /// </summary>
    public sealed class MailServiceConfiguration : System.Configuration.ConfigurationSection
    {
        /// <summary>
        /// MailService passes this name to ConfigurationManager.GetSection, so it has to match the
        /// section registered in the configuration file.
        /// </summary>
        public const string ConfigurationSectionName = "BrineRia.MailService/Configuration";

        public const string DefaultProviderPropertyName = "defaultProvider";
        public const string ProviderCollectionPropertyName = "providers";

        private readonly ConfigurationProperty defaultProviderProperty = new ConfigurationProperty(DefaultProviderPropertyName
                , typeof(string), null);
        private readonly ConfigurationProperty providersProperty = new ConfigurationProperty(ProviderCollectionPropertyName,
            typeof(ProviderSettingsCollection), null, ConfigurationPropertyOptions.None);
        private readonly ConfigurationPropertyCollection properties = new ConfigurationPropertyCollection();

        /// <summary>
        /// Initializes a new instance of the MailServiceConfiguration class.
        /// </summary>
        public MailServiceConfiguration()
        {
            properties.Add(defaultProviderProperty);
            properties.Add(providersProperty);
        }

        /// <summary>
        /// Gets or sets the name of the default provider.
        /// </summary>
        [ConfigurationProperty(DefaultProviderPropertyName)]
        public string DefaultProvider
        {
            get
            {
                // Names an entry of Providers; MailService.Create looks it up there and otherwise
                // falls back to its built-in provider names.
                return (string)base[defaultProviderProperty];
            }
            set
            {
                base[defaultProviderProperty] = value;
            }
        }

        /// <summary>
        /// Gets the configured mail providers.
        /// </summary>
        [ConfigurationProperty(ProviderCollectionPropertyName)]
        public ProviderSettingsCollection Providers
        {
            // Each entry names a provider type and its settings, which MailService instantiates as
            // a MailProvider.
            get { return (ProviderSettingsCollection)base[providersProperty]; }
        }
    }
}
