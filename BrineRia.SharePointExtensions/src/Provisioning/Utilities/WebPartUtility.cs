/*
 * Classifies web parts by their runtime type name, reads their zone, content and list or view ids,
 * creates or imports them, and places a web part into a wiki page's HTML. AddWebPartToWikiPage is
 * the main path: it gives the web part an ID made of g_ plus a GUID with underscores, adds it to
 * zone wpz, then looks for the shallowest layout-zone div in the wiki content. It inserts the
 * marker markup from RenderWebPartForWikiPage into that div, or prepends the markup inside a new
 * layout table when no such div exists. RenderWebPartForWikiPage turns the ID back into the GUID
 * that names the marker elements, so the two methods depend on that ID format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using BrineRia.Common.Logging;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
    internal static class WebPartUtility
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(WebPartUtility));

        /// <summary>
        /// FullName is the namespace plus the class name without assembly details, the same form as
        /// the strings in WebPartTypeNames; a subclass has its own FullName and so never matches
        /// its base class's entry.
        /// </summary>
        internal static string GetWebPartTypeName(WebPart webpart)
        {
            return webpart.GetType().FullName;
        }

        /// <summary>
        /// With qualified set, the result also carries the assembly name, version, culture and
        /// public key token, which is the form HasType compares when the requested type contains a
        /// comma.
        /// </summary>
        internal static string GetWebPartTypeName(WebPart webpart, bool qualified)
        {
            if (qualified)
            {
                return webpart.GetType().AssemblyQualifiedName;
            }

            return webpart.GetType().FullName;
        }

        internal static bool IsErrorWebpart(WebPart webpart)
        {
            return IsErrorWebpart(GetWebPartTypeName(webpart));
        }

        /// <summary>
        /// Uses == so a null type string gives false, while the string overloads below call Equals
        /// on the argument and throw NullReferenceException for null.
        /// </summary>
        internal static bool IsErrorWebpart(string webpartType)
        {
            return webpartType == WebPartTypeNames.ErrorEditor;
        }

        internal static bool IsContentEditorWebpart(WebPart webpart)
        {
            string typeName = GetWebPartTypeName(webpart);
            return typeName.Equals(WebPartTypeNames.ContentEditor);
        }

        internal static bool IsContentEditorWebpart(string webpartType)
        {
            return webpartType.Equals(WebPartTypeNames.ContentEditor);
        }

        internal static bool IsScriptEditorWebpart(WebPart webpart)
        {
            string typeName = GetWebPartTypeName(webpart);
            return typeName.Equals(WebPartTypeNames.ScriptEditor);
        }

        internal static bool IsScriptEditorWebpart(string webpartType)
        {
            return webpartType.Equals(WebPartTypeNames.ScriptEditor);
        }

        internal static bool IsXmlWebpart(string webpartType)
        {
            return webpartType.Equals(WebPartTypeNames.Xml);
        }

        /// <summary>
        /// True for any of four XSLT-based types (DataForm, DataView, XsltListForm, XsltListView),
        /// each matched exactly and case-sensitively.
        /// </summary>
        internal static bool IsXsltWebpart(string webpartType)
        {
            return webpartType.Equals(WebPartTypeNames.DataForm)
                || webpartType.Equals(WebPartTypeNames.DataView)
                || webpartType.Equals(WebPartTypeNames.XsltListForm)
                || webpartType.Equals(WebPartTypeNames.XsltListView);
        }

        internal static string GetWebpartZone(SPLimitedWebPartManager wpm, WebPart webpart)
        {
            // SharePoint's own WebPart class stores its zone in ZoneID; other ASP.NET web parts
            // have to be asked through the manager.
            if (webpart is Microsoft.SharePoint.WebPartPages.WebPart)
            {
                return ((Microsoft.SharePoint.WebPartPages.WebPart)webpart).ZoneID;
            }

            return wpm.GetZoneID(webpart);
        }

        internal static string GetContentEditorContent(WebPart webpart)
        {
            // The cast throws InvalidCastException for any other web part type, so the argument
            // must be a content editor web part; InnerText keeps only the text of the content and
            // drops element tags.
            XmlElement content = ((ContentEditorWebPart)webpart).Content;
            if (content == null)
            {
                return null;
            }

            return content.InnerText;
        }

        /// <summary>
        /// Guid.Empty is returned for anything that is neither a ListViewWebPart nor an
        /// XsltListViewWebPart.
        /// </summary>
        internal static Guid GetListId(WebPart webpart)
        {
            Guid listId = Guid.Empty;
            if (webpart is ListViewWebPart)
            {
                listId = ((ListViewWebPart)webpart).ListId;
            }
            else if (webpart is XsltListViewWebPart)
            {
                // Casting to DataFormWebPart makes the call use the ListId member declared on that
                // base type.
                listId = ((DataFormWebPart)(XsltListViewWebPart)webpart).ListId;
            }

            return listId;
        }

        /// <summary>
        /// Returns true in every case; when the type matches neither branch, both out values stay
        /// Guid.Empty.
        /// </summary>
        internal static bool GetListAndView(WebPart webpart, out Guid listId, out Guid viewId)
        {
            listId = Guid.Empty;
            viewId = Guid.Empty;
            if (webpart is ListViewWebPart)
            {
                var listView = (ListViewWebPart)webpart;
                listId = listView.ListId;
                // The view id is whatever CommonUtility.TryParseGuid writes; its success flag is
                // ignored.
                CommonUtility.TryParseGuid(listView.ViewGuid, out viewId);
            }
            else if (webpart is XsltListViewWebPart)
            {
                var xsltView = (XsltListViewWebPart)webpart;
                listId = ((DataFormWebPart)xsltView).ListId;
                CommonUtility.TryParseGuid(((BaseXsltListWebPart)xsltView).ViewGuid, out viewId);
            }

            return true;
        }

        internal static bool HasType(WebPart wp, string wpType)
        {
            // Type matching has three forms: a comma means an assembly-qualified name compared
            // exactly, CONTENTEDITOR or SCRIPTEDITOR in any case selects the editor checks, and
            // anything else is compared with the full name. For example "contenteditor" matches a
            // ContentEditorWebPart, while "ContentEditorWebPart" matches nothing.
            if (wpType.Contains(","))
            {
                return string.Equals(GetWebPartTypeName(wp, true), wpType);
            }

            if (wpType.Equals("CONTENTEDITOR", StringComparison.OrdinalIgnoreCase))
            {
                return IsContentEditorWebpart(wp);
            }

            if (wpType.Equals("SCRIPTEDITOR", StringComparison.OrdinalIgnoreCase))
            {
                return IsScriptEditorWebpart(wp);
            }

            return string.Equals(GetWebPartTypeName(wp, false), wpType);
        }

        internal static WebPart CreateWebpart(string webpartType)
        {
            // Type.GetType returns null for an unknown name and resolves a name without an
            // assembly only from the calling assembly or mscorlib, so other types need an
            // assembly-qualified name; a null type makes CreateInstance throw
            // ArgumentNullException.
            Type type = Type.GetType(webpartType);
            return (WebPart)Activator.CreateInstance(type);
        }

        internal static WebPart ImportWebpart(SPLimitedWebPartManager wpm, string wpDefinition)
        {
            WebPart webpart = null;
            string errorMessage;
            using (var stringReader = new StringReader(wpDefinition))
            {
                using (var reader = new XmlTextReader(stringReader))
                {
                    // Without a resolver, external DTDs and entities in the definition are not
                    // fetched.
                    reader.XmlResolver = null;
                    // The error message reported by ImportWebPart is not passed on; the caller
                    // only sees the returned web part.
                    webpart = wpm.ImportWebPart(reader, out errorMessage);
                }
            }

            return webpart;
        }

        internal static void AddWebPartToWikiPage(SPFile file, SPLimitedWebPartManager wpm, WebPart webPart, PageUtility.PageType type)
        {
            SPListItem item = file.Item;
            string content = PageUtility.GetWikiContent(item, type);
            // Without existing wiki content there is nothing to insert into, so the method stops
            // before touching the web part manager.
            if (string.IsNullOrEmpty(content))
            {
                throw new InvalidOperationException("The WikiField contents of the home page is empty.");
            }

            // A GUID such as aaaa-bbbb becomes the ID g_aaaa_bbbb; RenderWebPartForWikiPage strips
            // g_ and turns underscores back into dashes, so an ID of any other shape yields no
            // markup.
            webPart.ID = "g_" + Guid.NewGuid().ToString().Replace('-', '_');
            wpm.AddWebPart(webPart, "wpz", 0);

            XElement layoutNode = null;
            XElement root = null;

            s_log.Debug("Tries to parse wiki content");
            try
            {
                // Wrapping the content in a root element lets content with several top-level nodes
                // parse as one document; on XmlException root stays null and the markup is simply
                // prepended.
                root = XElement.Parse("<root>" + content + "</root>");
            }
            catch (XmlException)
            {
                s_log.Error(string.Format("Failed to parse '{0}' as an XML", content));
            }

            if (root != null)
            {
                // The search is breadth-first, so the shallowest div whose class contains
                // ms-rte-layoutszone-inner wins; Contains is a substring test, not a match on
                // whole class tokens.
                var queue = new Queue<XElement>();
                queue.Enqueue(root);
                while (queue.Count > 0)
                {
                    XElement current = queue.Dequeue();
                    if (current.Name == "div")
                    {
                        XAttribute classAttribute = current.Attribute("class");
                        if (classAttribute != null && classAttribute.Value.Contains("ms-rte-layoutszone-inner"))
                        {
                            layoutNode = current;
                            break;
                        }
                    }

                    foreach (XElement child in current.Elements())
                    {
                        queue.Enqueue(child);
                    }
                }
            }

            if (layoutNode != null)
            {
                s_log.Debug("Layout node found");
                // The markup goes in first as the text of a placeholder div and is swapped in
                // after serialization, because markup set as XElement text would be escaped.
                string placeholder = Guid.Empty.ToString();
                layoutNode.AddFirst(new XElement("div", placeholder));
                content = root.ToString();
                // Substring removes the 6-character root start tag and the 7-character end tag:
                // wrapped content of 17 characters holding a 4-character element yields the 4
                // characters starting at index 6. root.ToString() also re-indents the content.
                content = content.Substring(6, content.Length - 13).Replace(placeholder, RenderWebPartForWikiPage(webPart, false));
            }
            else
            {
                s_log.Info("Layout node not found");
                // With no layout zone found, the markup is wrapped in a fresh layout table and
                // placed before all existing content.
                content = content.Insert(0, RenderWebPartForWikiPage(webPart, true));
            }

            PageUtility.SetWikiContent(item, type, content);
            // SystemUpdate(false) saves the item without creating a new version or changing its
            // Modified and Editor fields.
            item.SystemUpdate(false);
        }

        private static string RenderWebPartForWikiPage(WebPart webPart, bool createLayout)
        {
            return RenderWebPartForWikiPage(webPart.ID, createLayout);
        }

        public static string RenderWebPartForWikiPage(string webPartId)
        {
            return RenderWebPartForWikiPage(webPartId, false);
        }

        private static string RenderWebPartForWikiPage(string webPartId, bool createLayout)
        {
            var builder = new StringBuilder();
            Guid storageKey;
            // Reverses the ID scheme from AddWebPartToWikiPage: g_aaaa_bbbb becomes aaaa-bbbb
            // before parsing. An ID without the g_ prefix, or one that does not parse as a GUID,
            // logs a warning and yields null.
            if (!webPartId.StartsWith("g_", StringComparison.Ordinal)
                || !Guid.TryParse(webPartId.Substring(2).Replace('_', '-'), out storageKey))
            {
                s_log.Warn(string.Format("The specified webpart's ID ({0}) was not in the proper format, so we could not render it into HTML for the wiki homepage.", webPartId));
                return null;
            }

            // The key is the GUID in lowercase dashed form and names the marker div's class and
            // the div_ and vid_ element ids.
            string key = storageKey.ToString();
            if (createLayout)
            {
                // &#58; is the numeric character reference for a colon inside the style
                // attributes.
                builder.Append("<table id=\"layoutsTable\" style=\"width&#58;100%\"><tbody><tr style=\"vertical-align&#58;top\"><td style=\"width&#58;100%\">");
                builder.Append("<div class=\"ms-rte-layoutszone-outer\" style=\"width&#58;100%\"><div class=\"ms-rte-layoutszone-inner\" style=\"min-height&#58;60px;word-wrap&#58;break-word\">");
            }

            builder.Append("<span>");
            builder.Append("<span>");
            builder.Append("<div class=\"ms-rtestate-read ms-rte-wpbox\"><div class=\"ms-rtestate-notify ms-rtestate-read ");
            builder.Append(key);
            builder.Append("\" id=\"div_");
            builder.Append(key);
            builder.Append("\" unselectable=\"on\"></div>");
            builder.Append("<div class=\"ms-rtestate-read\" id=\"vid_");
            builder.Append(key);
            builder.Append("\" unselectable=\"on\" style=\"display:none\"></div>");
            builder.Append("</div>");
            builder.Append("</span>");
            builder.Append("</span>");
            builder.Append("<p> </p>");

            if (createLayout)
            {
                builder.Append("</div></div>");
                builder.Append("</td></tr></tbody></table><span id=\"layoutsData\" style=\"display&#58;none\">false,false,1</span>");
            }

            return builder.ToString();
        }
    }
}
