// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using AspWebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>
    /// The settings of a web part, as a page keeps them or a .webpart/.dwp file carries them:
    /// its type and the values of its plain read-write properties.
    /// </summary>
    internal sealed class WebPartState
    {
        private const string V3Namespace = "http://schemas.microsoft.com/WebPart/v3";

        // Settings of ASP.NET's own web part classes that are kept; everything else of those classes is page state.
        private static readonly HashSet<string> s_aspNetSettings = new HashSet<string>(StringComparer.Ordinal)
        {
            "Title", "Description", "TitleUrl", "TitleIconImageUrl", "CatalogIconImageUrl", "ChromeType", "ChromeState",
            "Hidden", "AllowClose", "AllowConnect", "AllowEdit", "AllowHide", "AllowMinimize", "AllowZoneChange",
            "ExportMode", "HelpUrl", "HelpMode", "Height", "Width", "AuthorizationFilter", "ImportErrorMessage", "Direction"
        };

        private readonly Type m_type;
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private WebPartState(Type type)
        {
            m_type = type;
        }

        public static WebPartState Capture(AspWebPart part)
        {
            WebPartState state = new WebPartState(part.GetType());
            foreach (PropertyInfo property in GetSettings(state.m_type))
            {
                try
                {
                    object value = property.GetValue(part, null);
                    state.m_values[property.Name] = Copy(value);
                }
                catch (TargetInvocationException)
                {
                    // A property that needs a page request is not a setting; it is left out.
                }
            }
            return state;
        }

        /// <summary>
        /// A new web part of the type with the settings.
        /// </summary>
        public AspWebPart Create()
        {
            AspWebPart part = (AspWebPart)Activator.CreateInstance(m_type);
            foreach (PropertyInfo property in GetSettings(m_type))
            {
                object value;
                if (m_values.TryGetValue(property.Name, out value))
                {
                    property.SetValue(part, Copy(value), null);
                }
            }
            return part;
        }

        /// <summary>
        /// Reads a .webpart (v3: webParts/webPart/metaData/type and data/properties/property) or a .dwp (v2: WebPart with
        /// Assembly, TypeName and one element per property) definition.
        /// </summary>
        public static WebPartState Parse(XmlElement root)
        {
            if (root == null)
            {
                throw new SPException("Cannot import this Web Part: the definition is empty.");
            }
            XmlElement webPart = root.LocalName == "webParts" ? FirstChild(root, "webPart") : root;
            if (webPart != null && webPart.LocalName == "webPart")
            {
                XmlElement type = FirstChild(FirstChild(webPart, "metaData"), "type");
                WebPartState state = new WebPartState(ResolveType(type == null ? null : type.GetAttribute("name")));
                XmlElement properties = FirstChild(FirstChild(webPart, "data"), "properties");
                if (properties != null)
                {
                    foreach (XmlNode node in properties.ChildNodes)
                    {
                        XmlElement property = node as XmlElement;
                        if (property != null && property.LocalName == "property")
                        {
                            bool isNull = string.Equals(property.GetAttribute("null"), "true", StringComparison.OrdinalIgnoreCase);
                            state.SetFromXml(property.GetAttribute("name"), isNull ? null : property);
                        }
                    }
                }
                return state;
            }
            if (webPart != null && webPart.LocalName == "WebPart")
            {
                XmlElement assembly = FirstChild(webPart, "Assembly");
                XmlElement typeName = FirstChild(webPart, "TypeName");
                string name = typeName == null ? null : typeName.InnerText.Trim();
                if (assembly != null && name != null)
                {
                    name = name + ", " + assembly.InnerText.Trim();
                }
                WebPartState state = new WebPartState(ResolveType(name));
                foreach (XmlNode node in webPart.ChildNodes)
                {
                    XmlElement property = node as XmlElement;
                    if (property != null && property.LocalName != "Assembly" && property.LocalName != "TypeName")
                    {
                        state.SetFromXml(property.LocalName, property);
                    }
                }
                return state;
            }
            throw new SPException("Cannot import this Web Part: '" + root.LocalName + "' is not a web part definition.");
        }

        /// <summary>
        /// Writes the settings as a .webpart (v3) definition.
        /// </summary>
        public void Write(XmlWriter writer)
        {
            writer.WriteStartElement("webParts");
            writer.WriteStartElement("webPart", V3Namespace);
            writer.WriteStartElement("metaData", V3Namespace);
            writer.WriteStartElement("type", V3Namespace);
            writer.WriteAttributeString("name", m_type.FullName + ", " + m_type.Assembly.FullName);
            writer.WriteEndElement();
            // This text is fixed in the stub. ASP.NET's WebPartManager.ExportWebPart writes the
            // part's own ImportErrorMessage instead. The part's ExportMode is not checked here
            // either, while ASP.NET refuses to export a part whose ExportMode is None.
            writer.WriteElementString("importErrorMessage", V3Namespace, "Cannot import this Web Part.");
            writer.WriteEndElement();
            writer.WriteStartElement("data", V3Namespace);
            writer.WriteStartElement("properties", V3Namespace);
            foreach (KeyValuePair<string, object> pair in m_values)
            {
                writer.WriteStartElement("property", V3Namespace);
                writer.WriteAttributeString("name", pair.Key);
                if (pair.Value == null)
                {
                    writer.WriteAttributeString("null", "true");
                }
                else if (pair.Value is XmlElement)
                {
                    writer.WriteAttributeString("type", "string");
                    writer.WriteString(((XmlElement)pair.Value).InnerText);
                }
                else
                {
                    writer.WriteAttributeString("type", pair.Value.GetType().Name.ToLowerInvariant());
                    writer.WriteString(ToText(pair.Value));
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        private void SetFromXml(string name, XmlElement element)
        {
            PropertyInfo property = null;
            foreach (PropertyInfo candidate in GetSettings(m_type))
            {
                if (string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    property = candidate;
                    break;
                }
            }
            if (property == null)
            {
                // A property the type does not have is left out, as the definition's extra data.
                return;
            }
            m_values[property.Name] = element == null ? null : FromXml(element, property.PropertyType);
        }

        private static object FromXml(XmlElement element, Type type)
        {
            if (type == typeof(XmlElement))
            {
                return Copy(element);
            }
            string text = element.InnerText;
            if (type == typeof(string))
            {
                return text;
            }
            if (type == typeof(bool))
            {
                return string.Equals(text.Trim(), "true", StringComparison.OrdinalIgnoreCase) || text.Trim() == "1";
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text.Trim(), true);
            }
            if (type == typeof(Guid))
            {
                return text.Trim().Length == 0 ? Guid.Empty : new Guid(text.Trim());
            }
            if (type == typeof(Unit))
            {
                return Unit.Parse(text.Trim(), CultureInfo.InvariantCulture);
            }
            if (type == typeof(string[]))
            {
                return text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }

        private static string ToText(object value)
        {
            if (value is bool)
            {
                return (bool)value ? "true" : "false";
            }
            if (value is string[])
            {
                return string.Join(",", (string[])value);
            }
            if (value is Unit)
            {
                return ((Unit)value).ToString(CultureInfo.InvariantCulture);
            }
            IFormattable formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        private static object Copy(object value)
        {
            XmlElement element = value as XmlElement;
            if (element != null)
            {
                return (XmlElement)new XmlDocument().ImportNode(element, true);
            }
            string[] array = value as string[];
            return array != null ? (string[])array.Clone() : value;
        }

        /// <summary>
        /// The plain read-write properties of the type: all those its own classes declare, and of ASP.NET's classes the settings above.
        /// </summary>
        private static IEnumerable<PropertyInfo> GetSettings(Type type)
        {
            Assembly aspNet = typeof(Control).Assembly;
            PropertyInfo[] all = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo property in all)
            {
                if (IsHidden(property, all))
                {
                    continue;
                }
                if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0
                    || property.GetSetMethod() == null || property.Name == "ID" || !IsPlain(property.PropertyType))
                {
                    continue;
                }
                if (property.DeclaringType.Assembly == aspNet && !s_aspNetSettings.Contains(property.Name))
                {
                    continue;
                }
                yield return property;
            }
        }

        /// <summary>
        /// Whether a property of a derived class hides this one ("new string Height" over ASP.NET's Unit Height).
        /// </summary>
        private static bool IsHidden(PropertyInfo property, PropertyInfo[] all)
        {
            foreach (PropertyInfo other in all)
            {
                if (other != property && other.Name == property.Name && other.DeclaringType.IsSubclassOf(property.DeclaringType))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsPlain(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime)
                || type == typeof(decimal) || type == typeof(Unit) || type == typeof(XmlElement) || type == typeof(string[]);
        }

        private static XmlElement FirstChild(XmlElement parent, string localName)
        {
            if (parent == null)
            {
                return null;
            }
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement && node.LocalName == localName)
                {
                    return (XmlElement)node;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds "Namespace.Type, Assembly, Version=…" among the loaded assemblies by the assembly's simple name
        /// (the stand-in's assemblies are not signed), then by loading it.
        /// </summary>
        private static Type ResolveType(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new SPException("Cannot import this Web Part: the definition names no type.");
            }
            string[] parts = name.Split(',');
            string typeName = parts[0].Trim();
            Type type = null;
            if (parts.Length > 1)
            {
                string assemblyName = parts[1].Trim();
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (string.Equals(assembly.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase))
                    {
                        type = assembly.GetType(typeName, false);
                        break;
                    }
                }
                if (type == null)
                {
                    try
                    {
                        type = Assembly.Load(assemblyName).GetType(typeName, false);
                    }
                    catch (System.IO.IOException)
                    {
                        type = null;
                    }
                }
            }
            else
            {
                type = typeof(WebPartState).Assembly.GetType(typeName, false) ?? Type.GetType(typeName, false);
            }
            // The stub checks only that the type derives from ASP.NET's WebPart. SharePoint's
            // import also requires the type to be registered as a safe control in the web
            // application's configuration, and rejects the part otherwise.
            if (type == null || !typeof(AspWebPart).IsAssignableFrom(type))
            {
                throw new SPException("Cannot import this Web Part: the type '" + name + "' is not a registered web part.");
            }
            return type;
        }
    }
}
