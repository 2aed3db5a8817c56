using System;
using System.Xml;

namespace BrineRia.Common.Utils
{
    /// <summary>
    /// Reads xml documents.
    /// </summary>
    public static class XmlDocumentManager
    {
        /// <summary>
        /// The document at the file path or url <paramref name="uri"/>; dtds are not resolved.
        /// </summary>
        public static XmlDocument ReadDocument(string uri)
        {
            XmlDocument document = new XmlDocument();
            // Without a resolver the document fetches no external entities or DTDs while loading.
            document.XmlResolver = null;
            // Disposing the reader also closes its stream, since CreateReader sets CloseInput.
            using (XmlReader reader = XmlUtility.CreateReader(uri, true))
            {
                document.Load(reader);
            }
            return document;
        }
    }
}
