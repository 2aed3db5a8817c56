namespace BrineRia.SharePointExtensions.Visitors
{
    /// <summary>
    /// Walks a set of site collections and calls its processor on each.
    /// </summary>
    public interface ISiteVisitor
    {
        /// <summary>Name of the visitor.</summary>
        string Name { get; }

        /// <summary>Runs the processor on every site.</summary>
        VisitorStatus Run();

        /// <summary>Counts the sites that a run would process.</summary>
        VisitorStatus Estimate();
    }
}
