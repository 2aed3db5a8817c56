using System;
using System.Collections.Specialized;
using System.Xml;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
    internal static class ViewUtilityEx
    {
        /// <summary>
        /// Whether the view shows exactly the given fields, in their order.
        /// </summary>
        internal static bool CompareViewFields(SPViewFieldCollection fields, StringCollection names)
        {
            // Names compare case-insensitively. A different count fails at once, whatever the
            // order.
            if (fields.Count != names.Count)
            {
                return false;
            }
            for (int i = 0; i < names.Count; i++)
            {
                if (!string.Equals(fields[i], names[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Moves a view field to the position "Before:Name", "After:Name" or an index.
        /// </summary>
        /// <param name="ignoreExplicit">Whether a reference field that is missing from the view is ignored instead of failing.</param>
        internal static void MoveFieldTo(SPViewFieldCollection fields, string name, string position, bool ignoreExplicit)
        {
            int index;
            // The split is limited to two, so a reference name may itself contain ':'. Text
            // without ':' must be a plain index, or int.Parse throws.
            string[] parts = position.Split(new char[] { ':' }, 2);
            if (parts.Length == 1)
            {
                index = int.Parse(position);
            }
            else
            {
                index = IndexOf(fields, parts[1].Trim());
                if (index < 0)
                {
                    if (ignoreExplicit)
                    {
                        return;
                    }
                    throw new ArgumentException(string.Format("Field {0} is not in the view.", parts[1]), "position");
                }
                // Any prefix other than "After" is treated as "Before".
                if (parts[0].Trim().Equals("After", StringComparison.OrdinalIgnoreCase))
                {
                    index++;
                }
                // The moved field leaves its old slot first, so a target after it shifts down by
                // one. With A,B,C,D, moving A "After:C" gives 3, then 2, so the result is B,C,A,D.
                if (IndexOf(fields, name) < index)
                {
                    index--;
                }
            }
            // Clamped to a valid index, so an out-of-range number moves the field to the first or
            // last position.
            fields.MoveFieldTo(name, Math.Max(0, Math.Min(index, fields.Count - 1)));
        }

        /// <summary>
        /// Adds a field to the view marked as explicit, so that it stays when the view is rebuilt.
        /// </summary>
        internal static void AddFieldAsExplicit(SPView view, string name)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(view.SchemaXml);
            XmlElement viewFields = (XmlElement)doc.DocumentElement.SelectSingleNode("ViewFields");
            if (viewFields == null)
            {
                viewFields = (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("ViewFields"));
            }
            XmlElement fieldRef = doc.CreateElement("FieldRef");
            fieldRef.SetAttribute("Name", name);
            fieldRef.SetAttribute("Explicit", "TRUE");
            // Appended at the end without checking whether the field is already listed.
            viewFields.AppendChild(fieldRef);
            view.SetViewXml(doc.DocumentElement.OuterXml);
        }

        /// <summary>
        /// Adds a view based on the list's view definition with the given BaseViewID.
        /// </summary>
        internal static SPView AddViewWithBaseViewId(SPList list, string title, StringCollection viewFields, string query, uint rowLimit, bool paged, bool makeDefault, SPViewCollection.SPViewType viewType, string baseViewId)
        {
            SPView view = list.Views.Add(title, viewFields, query, rowLimit, paged, makeDefault, viewType, false);
            if (!string.IsNullOrEmpty(baseViewId))
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(view.SchemaXml);
                doc.DocumentElement.SetAttribute("BaseViewID", baseViewId);
                view.SetViewXml(doc.DocumentElement.OuterXml);
                // Re-read from the list so the returned view carries the schema just written.
                view = list.Views[view.ID];
            }
            return view;
        }

        private static int IndexOf(SPViewFieldCollection fields, string name)
        {
            for (int i = 0; i < fields.Count; i++)
            {
                if (string.Equals(fields[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
