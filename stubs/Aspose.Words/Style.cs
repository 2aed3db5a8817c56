// Small working replacement for Aspose.Words (a paid product that can't be had here): only the members BrineRia.SharePointExtensions.Wiki calls.
using System.Collections;
using System.Collections.Generic;

namespace Aspose.Words
{
    public enum StyleType
    {
        Paragraph = 1,
        Character = 2,
        Table = 3,
        List = 4
    }

    /// <summary>
    /// A style of the document, with the CSS declarations of its formatting that the HTML export writes.
    /// </summary>
    public class Style
    {
        internal Style(string name, StyleType type)
        {
            Name = name;
            Type = type;
            LinkedStyleName = string.Empty;
            Css = string.Empty;
        }

        public string Name { get; private set; }

        public StyleType Type { get; private set; }

        /// <summary>
        /// The name of the linked character or paragraph style, empty when there is none.
        /// </summary>
        public string LinkedStyleName { get; internal set; }

        internal string Css;

        internal Style Copy()
        {
            return new Style(Name, Type) { LinkedStyleName = LinkedStyleName, Css = Css };
        }
    }

    public class StyleCollection : IEnumerable<Style>
    {
        private readonly List<Style> m_styles = new List<Style>();

        internal StyleCollection()
        {
        }

        /// <summary>
        /// The style of that name, or null.
        /// </summary>
        public Style this[string name]
        {
            get { return m_styles.Find(s => s.Name == name); }
        }

        /// <summary>
        /// Copies a style of another document into this collection, replacing a style of the same name.
        /// </summary>
        public Style AddCopy(Style style)
        {
            Style copy = style.Copy();
            m_styles.RemoveAll(s => s.Name == style.Name);
            m_styles.Add(copy);
            return copy;
        }

        internal void Add(Style style)
        {
            m_styles.Add(style);
        }

        public IEnumerator<Style> GetEnumerator()
        {
            return m_styles.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
