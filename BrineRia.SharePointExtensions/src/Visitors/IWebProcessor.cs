using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Visitors
{
    /// <summary>
    /// Processes one web for a web visitor.
    /// </summary>
    public interface IWebProcessor
    {
        /// <summary>Processes the web.</summary>
        /// <returns>Number of updates.</returns>
        int Process(SPWeb web);
    }
}
