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
        /// A site column that a content type of the site collection links cannot be deleted.
        /// </summary>
        private void CheckNotInContentTypes(SPField field)
        {
            if (m_list != null || m_web.Site == null)
            {
                return;
            }
            foreach (SPWeb web in m_web.Site.AllWebs)
            {
                foreach (SPContentType contentType in web.ContentTypes)
                {
                    if (contentType.FieldLinks[field.Id] != null)
                    {
                        throw new SPException("Site columns which are included in content types cannot be deleted. Remove all references to this site column prior to deleting it.");
                    }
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

namespace Microsoft.SharePoint
{
    public partial class SPFieldLinkCollection
    {
        /// <summary>
        /// A list content type's list gets the site columns its links name.
        /// </summary>
        internal void AddListFields()
        {
            SPList list = m_contentType.ParentList;
            foreach (SPFieldLink link in m_links)
            {
                if (list != null && !list.Fields.Contains(link.Id) && list.ParentWeb.AvailableFields.Contains(link.Id))
                {
                    list.Fields.Add(list.ParentWeb.AvailableFields[link.Id]);
                }
            }
        }
    }
}
