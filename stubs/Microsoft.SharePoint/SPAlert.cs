// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// An e-mail alert on a list or item. The stand-in keeps alerts as objects only; no mail is sent.
    /// </summary>
    public partial class SPAlert
    {
        private readonly Guid m_id = Guid.NewGuid();

        public Guid ID
        {
            get { return m_id; }
        }

        public string Title { get; set; }
    }
}
