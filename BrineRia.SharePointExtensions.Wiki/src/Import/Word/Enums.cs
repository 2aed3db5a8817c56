using System;

namespace BrineRia.SharePointExtensions.Wiki.Import.Word
{
    /// <summary>
    /// Enum to express different degrees of string operations
    /// </summary>
    public enum StripMode
    {
        /// <summary>
        /// Values start at 1, so default(StripMode), which is 0, matches no named member; the other
        /// two enums follow the same rule.
        /// </summary>
        Always = 1,
        Never = 2,
        User = 3
    } 
    /// <summary>
    /// via this enum you can configure the different strip modes for those items
    /// </summary>
    public enum StripProperty
    {
        HeaderFooter = 1,
        TOC = 2,
        Coverpage = 3
    }
    /// <summary>
    /// enum to configure the way the Word-document is be split
    /// </summary>
    public enum SplitValue
    {
        Complete = 1,
        ByTitle = 2,
        BySection = 3,
        UserDefined = 4
    }
}
