/*
 * Holds the gallery configuration section: an optional default gallery name, a cache setting and
 * the gallery entries as the section's default collection, so the add, remove and clear elements
 * sit directly inside the section. GetGallery resolves a requested name against those entries and
 * falls back to a default one.
 */
using System.Configuration;

namespace BrineRia.SharePointExtensions.Galleries
{
    public sealed class GalleryConfigurationSection : System.Configuration.ConfigurationSection
    {
        readonly ConfigurationProperty cacheProperty = new ConfigurationProperty("cache"
              , typeof(string), null);
        private readonly ConfigurationPropertyCollection properties = new ConfigurationPropertyCollection();

        internal GalleryConfigurationSection()
        {
        }

        /// <summary>
        /// Gets or sets the name of the default gallery.
        /// </summary>
        [ConfigurationProperty(@"defaultGallery")]
        public string DefaultGallery
        {
            get
            {
                return (string)base[@"defaultGallery"];
            }
            set
            {
                base[@"defaultGallery"] = value;
            }
        }

        [ConfigurationProperty("cache")]
        public string Cache
        {
            get { return (string)base["cache"]; }
            set { base["cache"] = value; }
        }

        /// <summary>
        /// The empty name together with IsDefaultCollection maps the child elements of the section
        /// itself to this collection, keyed by gallery name.
        /// </summary>
        [ConfigurationProperty("", IsRequired = true, IsDefaultCollection = true)]
        public GalleryConfigurationCollection Galleries
        {
            get { return (GalleryConfigurationCollection)base[""]; }
        }

        /// <summary>
        /// Returns null when no galleries exist; an unknown or empty name falls back to
        /// DefaultGallery if that is set, else to the first entry. If DefaultGallery names no entry
        /// the result is null, as the key lookup finds nothing.
        /// </summary>
        public GalleryConfiguration GetGallery(string name)
        {
            GalleryConfiguration result = null;
            var groups = Galleries;
            if (groups.Count == 0)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(name))
            {
                result = groups.GetElement(name);
            }
            if (result == null)
            {
                if (!string.IsNullOrEmpty(DefaultGallery))
                {
                    result = groups.GetElement(DefaultGallery);
                }
                else
                {
                    result = groups.GetElement(0);
                }

            }
            return result;
        }
 
    }
}
