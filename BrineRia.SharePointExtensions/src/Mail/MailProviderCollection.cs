using System;
using System.Configuration.Provider;

namespace BrineRia.SharePointExtensions.Mail
{
    /// <summary>
    /// Defines a collection of mail providers.
    /// </summary>
    public class MailProviderCollection : ProviderCollection
    {
        /// <summary>
        /// Gets the mail provider with the specified name from this collection. 
        /// </summary>
        /// <param name="name">Name of the mail provider to get.</param>
        public new MailProvider this[string name]
        {
            // Add accepts only MailProvider instances, so this cast holds. The result is null when
            // no provider has that name.
            get { return (MailProvider)base[name]; }
        }

        /// <summary>
        /// Adds the specified provider to this collection.
        /// </summary>
        /// <param name="provider">Provider to add.</param>
        public override void Add(ProviderBase provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            // Checking the type here keeps the indexer's cast valid. The base Add still rejects
            // duplicate names.
            if (!(provider is MailProvider))
            {
                throw new ArgumentException("Invalid provider type.", "provider");
            }
            base.Add(provider);
        }
    }
}
