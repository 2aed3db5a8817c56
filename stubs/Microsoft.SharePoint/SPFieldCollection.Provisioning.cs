// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// What adding a field to a list, or deleting it, does to the list's content types and views.
    /// </summary>
    public sealed partial class SPFieldCollection
    {
        /// <summary>
        /// A list field is linked to the list's default content type (the first of the new button's order),
        /// to all of them, or to none.
        /// </summary>
        private void AddToContentTypes(SPField field, SPAddFieldOptions op)
        {
            if (m_list == null || (op & SPAddFieldOptions.AddToNoContentType) != 0)
            {
                return;
            }
            System.Collections.Generic.IList<SPContentType> order = m_list.RootFolder.ContentTypeOrder;
            foreach (SPContentType contentType in (op & SPAddFieldOptions.AddToAllContentTypes) != 0 ? m_list.ContentTypes : (System.Collections.Generic.IEnumerable<SPContentType>)order)
            {
                if (contentType.FieldLinks[field.Id] == null)
                {
                    contentType.FieldLinks.Add(new SPFieldLink(field));
                }
                if ((op & SPAddFieldOptions.AddToAllContentTypes) == 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// A deleted list field leaves the list's views.
        /// </summary>
        private void RemoveFromListViews(SPField field)
        {
            if (m_list == null)
            {
                return;
            }
            foreach (SPView view in m_list.Views)
            {
                view.ViewFields.Delete(field.InternalName);
            }
        }
    }
}

namespace Microsoft.SharePoint
{
    public sealed partial class SPViewFieldCollection
    {
        /// <summary>
        /// The list whose fields the view shows.
        /// </summary>
        internal SPList List { get; set; }
    }
}
