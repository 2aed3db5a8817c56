// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The base of list items: id, field values by name or id, Update and Delete.
    /// </summary>
    public abstract partial class SPItem
    {
        public abstract int ID { get; }

        public abstract object this[string fieldName] { get; set; }

        public abstract object this[Guid fieldId] { get; set; }

        public abstract SPFieldCollection Fields { get; }

        public abstract void Update();

        public abstract void SystemUpdate(bool incrementListItemVersion);

        public abstract void Delete();
    }
}
