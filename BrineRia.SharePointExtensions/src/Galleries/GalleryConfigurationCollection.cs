using System.Configuration;

namespace BrineRia.SharePointExtensions.Galleries
{
    /// <summary>
    /// Defines a base class for the read and
    /// write collections in a configuration file.
    /// </summary>
    public sealed class GalleryConfigurationCollection : ConfigurationElementCollection
	{
		/// <summary>
		/// Initializes a new instance of the GalleryConfigurationCollection class.
		/// </summary>
		public GalleryConfigurationCollection()
		{
		}
        
        /// <summary>
        /// Gets the collection type.
        /// </summary>
        /// <returns>One of the <see cref="T:System.Configuration.ConfigurationElementCollectionType"/> values.</returns>
        public override ConfigurationElementCollectionType CollectionType
        {
            get
			{
                // AddRemoveClearMap lets the config file use add, remove and clear elements, and
                // lets entries merge with inherited ones by key.
                return ConfigurationElementCollectionType.AddRemoveClearMap;
			}
        }
        /// <summary>
        /// When overridden in a derived class, creates a new <see cref="T:System.Configuration.ConfigurationElement"/>.
        /// </summary>
        /// <returns>A new <see cref="ConfigurationElement"/>.</returns>
        protected override ConfigurationElement CreateNewElement()
        {
            return new GalleryConfiguration();
        }
        /// <summary>
        /// Creates a new <see cref="ConfigurationElement"/>.
        /// </summary>
        /// <param name="name">The name of the element to create.</param>
        /// <returns>A new <see cref="ConfigurationElement"/>.</returns>
        protected override ConfigurationElement CreateNewElement(string name)
        {
            return new GalleryConfiguration(name);
        }

        /// <summary>
        /// Gets the element key for a specified configuration element.
        /// </summary>
        /// <param name="element">The <see cref="ConfigurationElement"/> to return the key for.</param>
        /// <returns>An <see cref="object"/> that acts as the key for the specified <see cref="ConfigurationElement"/>.</returns>
        protected override object GetElementKey(ConfigurationElement element)
        {
            // Name is the key, so GetElement(string) and remove elements match on it.
            return ((GalleryConfiguration)element).Name;
        }

        public GalleryConfiguration GetElement(string key)
        {
            // BaseGet by key returns null when no entry has that name; GetGallery relies on this
            // to fall back.
            return (GalleryConfiguration)BaseGet(key);
        }
        public GalleryConfiguration GetElement(int index)
        {
            // Throws for an index outside 0 to Count - 1.
            return (GalleryConfiguration)BaseGet(index);
        }

        public GalleryConfiguration[] ToArray()
        {
            // Copies the entries in collection order into a new array; an empty collection gives
            // an empty array.
            GalleryConfiguration[] array = new GalleryConfiguration[Count];
            for (int i = 0; i < Count; i++)
            {
                array[i] = (GalleryConfiguration)BaseGet(i);
            }
            return array;
        }
    }
}
