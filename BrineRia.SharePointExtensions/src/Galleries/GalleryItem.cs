/*
 * Holds one gallery entry: its key, title, description and three URLs, for the page, the image and
 * the details. Managers return it and look it up by key.
 */
using System;

namespace BrineRia.SharePointExtensions.Galleries
{
    /// <summary>
    /// An item of a gallery; a list of them is read from XML as <c>GalleryItems</c>.
    /// </summary>
    [Serializable]
    public sealed class GalleryItem
    {
        string m_key;
        string m_title;
        string m_description;
        string m_url;
        string m_imageUrl;
        string m_detailsUrl;

        public GalleryItem()
        {
        }

        public string Key
        {
            get { return m_key; }
            set { m_key = value; }
        }

        public string Title
        {
            get { return m_title; }
            set { m_title = value; }
        }

        public string Description
        {
            get { return m_description; }
            set { m_description = value; }
        }

        public string Url
        {
            get { return m_url; }
            set { m_url = value; }
        }

        public string ImageUrl
        {
            get { return m_imageUrl; }
            set { m_imageUrl = value; }
        }

        public string DetailsUrl
        {
            get { return m_detailsUrl; }
            set { m_detailsUrl = value; }
        }

        /// <summary>
        /// Shows only the key, the title and the URL, each in single quotes, which is enough to
        /// tell items apart in logs.
        /// </summary>
        public override string ToString()
        {
            // A null field prints as empty quotes: key "a", title "B" and a null URL give 'a' 'B'
            // ''.
            return String.Format("'{0}' '{1}' '{2}'", m_key, m_title, m_url);
        }
    }
}
