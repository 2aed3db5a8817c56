namespace BrineRia.SharePointExtensions.Visitors
{
    /// <summary>
    /// Walks the items of a list and calls its processor on each.
    /// </summary>
    public interface IItemVisitor
    {
        /// <summary>Name of the visitor.</summary>
        string Name { get; }

        /// <summary>Runs the processor on every item.</summary>
        VisitorStatus Run();
    }
}
