using System;

namespace BrineRia.SharePointExtensions.Wiki.Import.Word
{
    /// <summary>
    /// Maps a Word paragraph style to a CSS class or, written as "&lt;tag&gt;", to an HTML element.
    /// Kept in the root folder's property bag of the wiki library as
    /// "StylePropertyPrefix.WordStyleName" = "Title|CSSName|OriginFile".
    /// </summary>
    [Serializable]
    public class StyleMapping
    {
        /// <summary>
        /// Prefix of the property bag keys of the style mappings
        /// </summary>
        public static readonly string StylePropertyPrefix = "bbwiki_style";
        /// <summary>
        /// Prefix of the property bag keys of the split and strip settings
        /// </summary>
        public static readonly string ConfigPropertyPrefix = "bbwiki_config";

        /// <summary>
        /// Position in the list ReadStylesFromPropertyBag returns, starting at 1. It is not stored
        /// in the property bag, so it can change between reads.
        /// </summary>
        public int Id { get; set; }
        public string WordStyleName { get; set; }
        public string CSSName { get; set; }
        public string Title { get; set; }
        public string OriginFile { get; set; }
    }
}
