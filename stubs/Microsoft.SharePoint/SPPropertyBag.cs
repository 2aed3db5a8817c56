// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System.Collections.Specialized;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A web's property bag: string keys (lower-cased, as a StringDictionary does) and string values.
    /// </summary>
    public sealed partial class SPPropertyBag : StringDictionary
    {
        /// <summary>
        /// The bag is kept in memory; Update keeps what was set.
        /// </summary>
        public void Update()
        {
        }
    }
}
