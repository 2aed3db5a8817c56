using System;
using System.Configuration;
using System.IO;
using System.Xml;

namespace BrineRia.SharePointExtensions.Galleries
{
    /// <summary>
    /// One gallery of a <see cref="GalleryConfigurationSection"/>: where its items are read from.
    /// The same data as <see cref="GalleryConfigurationContainer"/>, as a configuration element:
    /// <c>&lt;add name="" type="" url="" list="" view="" title="" /&gt;</c>
    /// </summary>
    public sealed class GalleryConfiguration : ConfigurationElement
    {
        /// <summary>
        /// Needed for configuration loading and for Parse, which fills the attributes afterwards.
        /// </summary>
        public GalleryConfiguration()
        {
        }

        public GalleryConfiguration(string name)
        {
            // Only the key is set; every other attribute stays unset and reads as null through
            // GetString.
            Name = name;
        }

        public GalleryConfiguration(string url, string name, string view, GalleryType galleryType)
        {
            Url = url;
            Name = name;
            View = view;
            GalleryType = galleryType;
        }

        public static GalleryConfiguration Create(GalleryType galleryType, string url)
        {
            // Leaves name and view unset, so both read as null.
            return Create(galleryType, url, null, null);
        }

        public static GalleryConfiguration Create(GalleryType galleryType, string url, string name, string view)
        {
            return new GalleryConfiguration(url, name, view, galleryType);
        }

        /// <summary>
        /// Reads a gallery from its XML element, written as in the configuration section.
        /// </summary>
        public static GalleryConfiguration Parse(string xml)
        {
            GalleryConfiguration config = new GalleryConfiguration();
            // An element that is not well-formed XML makes this throw; there is no fallback here.
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            {
                // Moves past any declaration or whitespace so the reader sits on the gallery
                // element itself.
                reader.MoveToContent();
                config.DeserializeElement(reader, false);
            }
            return config;
        }

        [ConfigurationProperty("name", IsKey = true)]
        public string Name
        {
            get { return GetString("name"); }
            set { base["name"] = value; }
        }

        /// <summary>
        /// A missing "type" attribute reads as Undefined, which GalleryService.Create turns into a
        /// RemoteGalleryManager.
        /// </summary>
        [ConfigurationProperty("type", DefaultValue = GalleryType.Undefined)]
        public GalleryType GalleryType
        {
            get { return (GalleryType)base["type"]; }
            set { base["type"] = value; }
        }

        [ConfigurationProperty("title")]
        public string Title
        {
            get { return GetString("title"); }
            set { base["title"] = value; }
        }

        /// <summary>
        /// Gets or sets the web url, the folder or the file of the gallery.
        /// </summary>
        [ConfigurationProperty("url")]
        public string Url
        {
            get { return GetString("url"); }
            set { base["url"] = value; }
        }

        [ConfigurationProperty("list")]
        public string List
        {
            get { return GetString("list"); }
            set { base["list"] = value; }
        }

        /// <summary>
        /// Gets or sets the list view, or the file pattern of a directory gallery.
        /// </summary>
        [ConfigurationProperty("view")]
        public string View
        {
            get { return GetString("view"); }
            set { base["view"] = value; }
        }

        [ConfigurationProperty("keyColumn")]
        public string KeyColumnName
        {
            get { return GetString("keyColumn"); }
            set { base["keyColumn"] = value; }
        }

        [ConfigurationProperty("titleColumn")]
        public string TitleColumnName
        {
            get { return GetString("titleColumn"); }
            set { base["titleColumn"] = value; }
        }

        [ConfigurationProperty("descriptionColumn")]
        public string DescriptionColumnName
        {
            get { return GetString("descriptionColumn"); }
            set { base["descriptionColumn"] = value; }
        }

        /// <summary>
        /// Gets or sets the name of the access configuration with the credentials of a remote gallery.
        /// </summary>
        [ConfigurationProperty("accessConfiguration")]
        public string AccessConfiguration
        {
            get { return GetString("accessConfiguration"); }
            set { base["accessConfiguration"] = value; }
        }

        public string GetBaseUrl()
        {
            // The url as configured, unchanged; null when the attribute is not set.
            return Url;
        }

        public string GetBaseUrl(string relativeUrl)
        {
            return BrineRia.Common.Utils.UrlUtility.CombineUrl(GetBaseUrl(), relativeUrl);
        }

        /// <summary>
        /// Makes the full url or path of an item url; "~/" stands for the gallery's folder.
        /// </summary>
        public string BuildUrl(string itemUrl)
        {
            // Only "~/" urls are rewritten; null, absolute and other relative urls come back
            // unchanged.
            if (itemUrl == null || !itemUrl.StartsWith("~/"))
            {
                return itemUrl;
            }
            // Drops the "~/", e.g. "~/img/a.png" gives "img/a.png".
            string relativeUrl = itemUrl.Substring(2);

            switch (GalleryType)
            {
                case GalleryType.File:
                    // Relative to the folder of the configured file, e.g. Url "C:\g\items.xml" and
                    // "~/img/a.png" give "C:\g\img/a.png".
                    return Path.Combine(Path.GetDirectoryName(Url), relativeUrl);
                case GalleryType.Directory:
                case GalleryType.DirectoryList:
                    return Path.Combine(SharePointUtility.ResolvePath(Url), relativeUrl);
                case GalleryType.Resource:
                    // Resource items keep the bare relative name.
                    return relativeUrl;
                case GalleryType.Download:
                    return BrineRia.Common.Utils.UrlUtility.CombineUrl(GetBaseUrl(), relativeUrl);
                case GalleryType.Site:
                    // the url names a web relative to the context web, as the site gallery manager opens it
                    GalleryContext gctx = GalleryContext.GetContext();
                    // The SharePoint context is opened for this one call and disposed; the web url
                    // is read before that.
                    using (SharePointContext spctx = SharePointContext.OpenRelative(gctx.Site, gctx.Web, Url))
                    {
                        return BrineRia.Common.Utils.UrlUtility.CombineUrls(spctx.Web.Url, List, relativeUrl);
                    }
                default:
                    // Server and remote galleries: base url, list name and item path joined in
                    // that order.
                    return BrineRia.Common.Utils.UrlUtility.CombineUrls(GetBaseUrl(), List, relativeUrl);
            }
        }

        /// <summary>
        /// An attribute that is not set reads as null, not as an empty string.
        /// </summary>
        private string GetString(string name)
        {
            string value = (string)base[name];
            // Empty and missing attributes both become null, so callers need to test only for
            // null.
            return string.IsNullOrEmpty(value) ? null : value;
        }

        public override string ToString()
        {
            // Single-quoted so empty and null values stay visible in log lines.
            return String.Format("'{0}' '{1}' '{2}' '{3}' '{4}'", Name, GalleryType, Url, List, View);
        }
    }
}
