using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Visitors
{
    /// <summary>
    /// Processes one site collection for a site visitor.
    /// </summary>
    public interface ISiteProcessor
    {
        /// <summary>Processes the site.</summary>
        /// <returns>Number of updates.</returns>
        int Process(SPSite site);
    }
}
