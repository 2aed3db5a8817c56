using System;
using System.Configuration;

namespace BrineRia.SharePointExtensions.Galleries
{
    /// <summary>
    /// Reads the galleries of a <see cref="GalleryConfigurationSection"/> in the application's configuration.
    /// </summary>
    public static class GalleryUtility
    {
        /// <summary>
        /// Returns null when the section is missing or is not a GalleryConfigurationSection,
        /// because the cast uses "as".
        /// </summary>
        public static GalleryConfigurationSection GetSection(string gallerySection)
        {
            return ConfigurationManager.GetSection(gallerySection) as GalleryConfigurationSection;
        }

        public static bool HasConfigurations(string gallerySection)
        {
            GalleryConfigurationSection section = GetSection(gallerySection);
            // A section that exists but lists no galleries also counts as having no
            // configurations.
            return section != null && section.Galleries.Count > 0;
        }

        public static GalleryConfiguration[] GetAllConfigurations(string gallerySection)
        {
            GalleryConfigurationSection section = GetSection(gallerySection);
            if (section == null)
            {
                // A missing section gives an empty array, never null, so callers can loop over the
                // result directly.
                return new GalleryConfiguration[0];
            }
            return section.Galleries.ToArray();
        }

        /// <summary>
        /// Gets the gallery <paramref name="name"/> of the section, or its default gallery.
        /// </summary>
        public static GalleryConfiguration GetConfiguration(string gallerySection, string name)
        {
            GalleryConfigurationSection section = GetSection(gallerySection);
            if (section == null)
            {
                return null;
            }
            return section.GetGallery(name);
        }

        /// <summary>
        /// Gets the gallery configured under <paramref name="gallerySection"/>: the web application or farm
        /// property of this name, otherwise the default gallery of the configuration section.
        /// </summary>
        public static GalleryConfiguration GetConfiguredConfiguration(SharePointContext spctx, string gallerySection)
        {
            return GalleryService.GetConfiguration(GalleryContext.GetContext(spctx), gallerySection, null);
        }

        /// <summary>
        /// Gets the gallery type that a gallery setting starts with ("Server", "Server:url");
        /// <see cref="GalleryType.Undefined"/> when the setting names a configuration section.
        /// </summary>
        public static GalleryType GetType(string gallerySetting)
        {
            GalleryType galleryType;
            if (string.IsNullOrEmpty(gallerySetting))
            {
                return GalleryType.Undefined;
            }
            // Only the text before the first colon is parsed, so "Server:url" gives "Server" and
            // "Server" alone gives "Server".
            string prefix = gallerySetting.Split(':')[0];
            // TryParse also accepts numeric strings such as "42"; IsDefined rejects numbers that
            // name no member, which then fall through to Undefined.
            if (Enum.TryParse<GalleryType>(prefix, true, out galleryType) && Enum.IsDefined(typeof(GalleryType), galleryType))
            {
                return galleryType;
            }
            return GalleryType.Undefined;
        }
    }
}
