// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// Marks a field of a persisted object (a timer job) as stored with it; the in-memory farm keeps the objects themselves.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PersistedAttribute : Attribute
    {
    }
}
