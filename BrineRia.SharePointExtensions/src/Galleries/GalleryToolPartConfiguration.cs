/*
 * Holds the two strings the gallery tool part reads from and writes back to its web part: the
 * gallery configuration value, from which the tool part derives a gallery type, and the chosen
 * gallery name, which starts as an empty string.
 */
using System;

namespace BrineRia.SharePointExtensions.Galleries
{
    /// <summary>
    /// Gallery settings edited by the gallery tool part.
    /// </summary>
    [Serializable]
    public sealed class GalleryToolPartConfiguration
    {
        string m_galleryConfigSection;
        string m_gallery = string.Empty;

        public GalleryToolPartConfiguration()
        {
        }

        public GalleryToolPartConfiguration(string galleryConfigSection)
        {
            m_galleryConfigSection = galleryConfigSection;
        }

        public string GalleryConfiguration
        {
            get { return m_galleryConfigSection; }
            set { m_galleryConfigSection = value; }
        }

        public string Gallery
        {
            get { return m_gallery; }
            set { m_gallery = value; }
        }
    }
}
