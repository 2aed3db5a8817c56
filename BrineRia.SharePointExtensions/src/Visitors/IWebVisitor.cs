namespace BrineRia.SharePointExtensions.Visitors
{
    /// <summary>
    /// Walks the webs of a site collection and calls its processor on each.
    /// </summary>
    public interface IWebVisitor
    {
        /// <summary>Runs the processor on every web.</summary>
        VisitorStatus Run();
    }
}
