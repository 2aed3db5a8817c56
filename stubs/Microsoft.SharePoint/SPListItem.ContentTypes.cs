// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Globalization;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The content type of an item: a new item has the list's default one; setting the ContentType field
    /// (to a content type or its name) or ContentTypeId (to an id) changes it, and both columns follow.
    /// </summary>
    public sealed partial class SPListItem
    {
        private SPContentTypeId DefaultContentTypeId
        {
            get
            {
                foreach (SPContentType contentType in m_list.ContentTypes)
                {
                    return contentType.Id;
                }
                return SPContentTypeId.Empty;
            }
        }

        private void ApplyContentTypeChange()
        {
            SPContentType contentType = null;
            object value = m_changes["ContentTypeId"];
            if (value != null)
            {
                SPContentTypeId id = value is SPContentTypeId ? (SPContentTypeId)value : new SPContentTypeId(Convert.ToString(value, CultureInfo.InvariantCulture));
                contentType = m_list.ContentTypes[id];
                m_changes["ContentTypeId"] = id.ToString();
            }
            else if (m_changes["ContentType"] != null)
            {
                value = m_changes["ContentType"];
                contentType = value as SPContentType ?? m_list.ContentTypes[Convert.ToString(value, CultureInfo.InvariantCulture)];
            }
            if (contentType != null)
            {
                m_changes["ContentTypeId"] = contentType.Id.ToString();
                m_changes["ContentType"] = contentType.Name;
            }
        }
    }
}
