/*
 * Declares a configuration section with a defaultProvider string attribute and a providers
 * collection of provider settings. The Properties override returns only these two entries, filled
 * in the constructor, so the configuration system reads exactly them from the section.
 */
using System.Configuration;

namespace BrineRia.SharePointExtensions.Mail
{
    public sealed class MailServiceConfiguration : ConfigurationSection
    {
        //Eigenschaften
        private readonly ConfigurationProperty defaultProvider = new ConfigurationProperty("defaultProvider", typeof(string), null);
        private readonly ConfigurationProperty providers = new ConfigurationProperty("providers", typeof(ProviderSettingsCollection), null);
        // read only, die Elemente koennen zwar geaendert (z.B. providers), aber nicht per Collection entfernt werden
        private ConfigurationPropertyCollection properties = new ConfigurationPropertyCollection();

        public MailServiceConfiguration()
        {
            properties.Add(providers);
            properties.Add(defaultProvider);
        }

        [ConfigurationPropertyAttribute("defaultProvider")]
        public string DefaultProvider
        {
            // Reads null when the attribute is absent, since null is the declared default.
            get { return (string)this[defaultProvider]; }
            set { this[defaultProvider] = value; }
        }

        [ConfigurationPropertyAttribute("providers")]
        public ProviderSettingsCollection Providers
        {
            // No setter: providers are added or changed inside the returned collection.
            get { return (ProviderSettingsCollection)base[providers]; }
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get { return properties; }
        }
    }
}
