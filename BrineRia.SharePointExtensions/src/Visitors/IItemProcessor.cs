using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Visitors
{
    /// <summary>
    /// Processes one list item for an item visitor.
    /// </summary>
    public interface IItemProcessor
    {
        /// <summary>Processes the item.</summary>
        /// <returns>Number of updates.</returns>
        int Process(SPListItem item);
    }
}
