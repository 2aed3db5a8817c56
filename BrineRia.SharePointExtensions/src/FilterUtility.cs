using Microsoft.SharePoint;

#pragma warning disable 1591

namespace BrineRia.SharePointExtensions
{
/// <summary>
/// Helper class for building filter expression from query string.
/// </summary>
internal sealed class FilterUtility {

    //
    // c o n s t a n t s
    //

    internal const string FilterFieldParameter = "FilterField";
    /// <summary>
    /// Used as prefixes with a 1-based index appended, e.g. FilterField1 or Sort2.
    /// </summary>
    internal const string FilterValueParameter = "FilterValue";
    internal const string SortParameter        = "Sort";

    //
    // p u b l i c   c o n s t r u c t o r s
    //

    public FilterUtility()
    {
    }
}
}
#pragma warning restore 1591
