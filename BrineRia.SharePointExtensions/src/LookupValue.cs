using System;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// Constains a text value and a string value. This is the value carried by all LookupLists.
    /// This is a standard value for addressing lists (Web/Query/List/Item).
    /// </summary>
    /// <remarks></remarks>
    [Serializable()]
    public sealed class LookupValue : IComparable
    {
        /// <summary>
        /// Only the three-argument constructor sets fields; Url and ImageUrl are set only through
        /// their properties.
        /// </summary>
        private string m_key;
        private string m_text;
        private string m_description;
        private string m_url;
        private string m_imageUrl;
        
        /// <summary></summary>
        public LookupValue(){}

        /// <summary></summary>
        /// <param name="key"></param>
        /// <param name="text"></param>
        public LookupValue(string key, string text) : this(key,text,null){}

        /// <summary></summary>
        /// <param name="key"></param>
        /// <param name="text"></param>
        /// <param name="description"></param>
        public LookupValue(string key, string text,string description)
        {
            m_key = key;
            m_text = text;
            m_description = description;
        }

        /// <summary></summary>
        public string Key {
            get{ return m_key;}
            set{ m_key = value;}
        }

        /// <summary></summary>
        public string Text {
            get{ return m_text;}
            set{ m_text = value;}
        }

        /// <summary></summary>
        public string Description{
            get{ return m_description;}
            set{ m_description = value;}
        }
        
        /// <summary></summary>
        public string Url {
            get{ return m_url;}
            set{ m_url = value;}
        }

        /// <summary></summary>
        public string ImageUrl{
            get{ return m_imageUrl;}
            set{ m_imageUrl = value;}
        }

        /// <summary></summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            // Only another LookupValue can be compared; null or any other type throws instead of
            // sorting.
            if (obj == null) { throw new ArgumentNullException("obj");}
            if (!(obj is LookupValue)){throw new ArgumentException("Compare object is wrong type", "obj");}
            return CompareKey(this, (LookupValue) obj);
        }

        /// <summary>Helper for sorting</summary>
        /// <param name="x">A LookupValue.</param>
        /// <param name="y">A second LookupValue</param>
        /// <returns></returns>
        /// <remarks>Used by comparision. Allows for comparing to a null Key</remarks>
        public static int CompareKey(LookupValue x, LookupValue y)
        {
            // x and y must not be null; only their Key may be. A null Key sorts before any
            // non-null Key, and two null Keys are equal.
            if (x.Key == null && y.Key == null) { return 0;}
            if (x.Key == null) { return -1;}
            if (y.Key == null) { return 1;}
            // String.CompareTo uses the current culture, so the order can differ between threads
            // with different cultures.
            return x.Key.CompareTo(y.Key);
        }

        /// <summary>Helper for sorting</summary>
        /// <param name="x">A LookupValue.</param>
        /// <param name="y">A second LookupValue</param>
        /// <returns></returns>
        /// <remarks>Used by comparision. Allows for comparing to a null Text</remarks>
        public static int CompareValue(LookupValue x, LookupValue y)
        {
            // Same rules as CompareKey, applied to Text: a null Text sorts first and two nulls are
            // equal.
            if (x.Text == null && y.Text == null) { return 0;}
            if (x.Text == null) { return -1;}
            if (y.Text == null) { return 1;}
            return x.Text.CompareTo(y.Text);
        }

        /// <summary>Comparison delegate couts for LookupValue object</summary>
        public static Comparison<LookupValue> KeyComparison {
            // Each read returns a new delegate, so it suits List.Sort without caching.
            get{ return new Comparison<LookupValue>(CompareKey); }
        }

        /// <summary>Comparison delegate checks for LookupValue object</summary>
        public static Comparison<LookupValue> ValueComparison {
            get{ return new Comparison<LookupValue>(CompareValue); }
        }
    }
}
