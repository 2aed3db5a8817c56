// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// SharePoint's internal setters of a field's schema attributes (reached through reflection by field editors).
    /// </summary>
    public partial class SPField
    {
        internal void SetFieldBoolValue(string attrName, bool attrValue)
        {
            switch (attrName)
            {
                case "Sealed":
                    Sealed = attrValue;
                    break;
                case "Hidden":
                    Hidden = attrValue;
                    break;
                case "Required":
                    Required = attrValue;
                    break;
                case "ReadOnly":
                    ReadOnlyField = attrValue;
                    break;
                default:
                    SetFieldAttributeValue(attrName, attrValue ? "TRUE" : "FALSE");
                    break;
            }
        }

        internal void SetFieldAttributeValue(string attrName, string attrValue)
        {
            if (attrName == "ID")
            {
                m_id = new Guid(attrValue);
                return;
            }
            XElement schema = XElement.Parse(SchemaXml);
            schema.SetAttributeValue(attrName, attrValue);
            SchemaXml = schema.ToString(SaveOptions.DisableFormatting);
        }
    }
}
