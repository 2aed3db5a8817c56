// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A list template: a built-in type, or a custom template (.stp) of the List Template Gallery.
    /// </summary>
    public partial class SPListTemplate
    {
        private readonly string m_name;
        private readonly string m_internalName;
        private readonly SPListTemplateType m_type;
        private readonly bool m_isCustomTemplate;

        internal SPListTemplate(string name, string internalName, SPListTemplateType type, bool isCustomTemplate)
        {
            m_name = name;
            m_internalName = internalName;
            m_type = type;
            m_isCustomTemplate = isCustomTemplate;
        }

        [Flags]
        public enum QuickLaunchOptions
        {
            Off = 0,
            On = 1,
            DefaultValue = 2
        }

        public string Name
        {
            get { return m_name; }
        }

        public string InternalName
        {
            get { return m_internalName; }
        }

        public SPListTemplateType Type
        {
            get { return m_type; }
        }

        public bool IsCustomTemplate
        {
            get { return m_isCustomTemplate; }
        }

        public SPBaseType BaseType
        {
            get { return SPList.IsLibraryTemplate(m_type) ? SPBaseType.DocumentLibrary : SPBaseType.GenericList; }
        }
    }

    /// <summary>
    /// A list of list templates.
    /// </summary>
    public partial class SPListTemplateCollection : IEnumerable<SPListTemplate>
    {
        private readonly List<SPListTemplate> m_templates = new List<SPListTemplate>();

        internal SPListTemplateCollection()
        {
        }

        /// <summary>
        /// One template per list template type, named as the type.
        /// </summary>
        internal static SPListTemplateCollection BuiltIn()
        {
            SPListTemplateCollection templates = new SPListTemplateCollection();
            // Every enum member above zero gets a template here, while SharePoint lists only the
            // templates that the web's activated features provide.
            foreach (SPListTemplateType type in Enum.GetValues(typeof(SPListTemplateType)))
            {
                if ((int)type > 0 && templates.m_templates.Find(delegate(SPListTemplate t) { return t.Type == type; }) == null)
                {
                    // The template is named after its enum member (such as GenericList), unlike
                    // SharePoint, which uses localized display names such as "Custom List". A
                    // lookup by the shown name therefore throws here.
                    templates.Add(new SPListTemplate(type.ToString(), type.ToString(), type, false));
                }
            }
            return templates;
        }

        internal void Add(SPListTemplate template)
        {
            m_templates.Add(template);
        }

        public int Count
        {
            get { return m_templates.Count; }
        }

        public SPListTemplate this[int index]
        {
            get { return m_templates[index]; }
        }

        /// <summary>
        /// The template with the name; throws ArgumentException when there is none.
        /// </summary>
        public SPListTemplate this[string strName]
        {
            get
            {
                SPListTemplate template = m_templates.Find(delegate(SPListTemplate t) { return string.Equals(t.Name, strName, StringComparison.OrdinalIgnoreCase); });
                if (template == null)
                {
                    throw new ArgumentException("Value does not fall within the expected range.");
                }
                return template;
            }
        }

        public IEnumerator<SPListTemplate> GetEnumerator()
        {
            return m_templates.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
