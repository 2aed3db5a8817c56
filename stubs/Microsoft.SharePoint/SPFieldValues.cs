// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A lookup value, stored as "id;#text".
    /// </summary>
    public partial class SPFieldLookupValue
    {
        private int m_lookupId;
        private string m_lookupValue;

        public SPFieldLookupValue()
        {
        }

        public SPFieldLookupValue(int lookupId, string lookupValue)
        {
            m_lookupId = lookupId;
            m_lookupValue = lookupValue;
        }

        /// <summary>
        /// Reads "id;#text" (or a bare id); throws ArgumentException when the id is not a number.
        /// </summary>
        public SPFieldLookupValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue))
            {
                return;
            }
            int separator = fieldValue.IndexOf(";#", StringComparison.Ordinal);
            string id = separator >= 0 ? fieldValue.Substring(0, separator) : fieldValue;
            if (!int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out m_lookupId))
            {
                throw new ArgumentException("Value does not fall within the expected range.", "fieldValue");
            }
            m_lookupValue = separator >= 0 ? fieldValue.Substring(separator + 2) : null;
        }

        public int LookupId
        {
            get { return m_lookupId; }
            set { m_lookupId = value; }
        }

        public string LookupValue
        {
            get { return m_lookupValue; }
            set { m_lookupValue = value; }
        }

        public override string ToString()
        {
            return m_lookupId.ToString(CultureInfo.InvariantCulture) + ";#" + (m_lookupValue ?? "");
        }
    }

    /// <summary>
    /// Several lookup values, stored as "id;#text;#id;#text".
    /// </summary>
    public partial class SPFieldLookupValueCollection : List<SPFieldLookupValue>
    {
        public SPFieldLookupValueCollection()
        {
        }

        public SPFieldLookupValueCollection(string fieldValue)
        {
            foreach (string pair in SplitPairs(fieldValue))
            {
                Add(new SPFieldLookupValue(pair));
            }
        }

        public override string ToString()
        {
            return JoinValues(this);
        }

        internal static List<string> SplitPairs(string fieldValue)
        {
            List<string> pairs = new List<string>();
            if (string.IsNullOrEmpty(fieldValue))
            {
                return pairs;
            }
            string[] parts = fieldValue.Split(new string[] { ";#" }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i += 2)
            {
                if (parts[i].Length == 0)
                {
                    i--;
                    continue;
                }
                pairs.Add(parts[i] + ";#" + (i + 1 < parts.Length ? parts[i + 1] : ""));
            }
            return pairs;
        }

        internal static string JoinValues<T>(IEnumerable<T> values) where T : SPFieldLookupValue
        {
            StringBuilder text = new StringBuilder();
            foreach (T value in values)
            {
                if (text.Length > 0)
                {
                    text.Append(";#");
                }
                text.Append(value.ToString());
            }
            return text.ToString();
        }
    }

    /// <summary>
    /// A user value: "id;#name", with the user found in the web's users.
    /// </summary>
    public partial class SPFieldUserValue : SPFieldLookupValue
    {
        private readonly SPWeb m_web;

        public SPFieldUserValue(SPWeb web, string fieldValue)
            : base(fieldValue)
        {
            m_web = web;
        }

        public SPFieldUserValue(SPWeb web, int lookupId, string lookupValue)
            : base(lookupId, lookupValue)
        {
            m_web = web;
        }

        /// <summary>
        /// The user with the id; null when the web has none.
        /// </summary>
        public SPUser User
        {
            get
            {
                if (m_web == null)
                {
                    return null;
                }
                foreach (SPUser user in m_web.SiteUsers)
                {
                    if (user.ID == LookupId)
                    {
                        return user;
                    }
                }
                return null;
            }
        }

        public string LoginName
        {
            get
            {
                SPUser user = User;
                return user == null ? null : user.LoginName;
            }
        }
    }

    /// <summary>
    /// Several user values.
    /// </summary>
    public partial class SPFieldUserValueCollection : List<SPFieldUserValue>
    {
        public SPFieldUserValueCollection()
        {
        }

        public SPFieldUserValueCollection(SPWeb web, string fieldValue)
        {
            foreach (string pair in SPFieldLookupValueCollection.SplitPairs(fieldValue))
            {
                Add(new SPFieldUserValue(web, pair));
            }
        }

        public override string ToString()
        {
            return SPFieldLookupValueCollection.JoinValues(this);
        }
    }

    /// <summary>
    /// A link value, stored as "url, description".
    /// </summary>
    public partial class SPFieldUrlValue
    {
        private string m_url;
        private string m_description;

        public SPFieldUrlValue()
        {
        }

        public SPFieldUrlValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue))
            {
                return;
            }
            int separator = fieldValue.IndexOf(", ", StringComparison.Ordinal);
            m_url = separator >= 0 ? fieldValue.Substring(0, separator) : fieldValue;
            m_description = separator >= 0 ? fieldValue.Substring(separator + 2) : fieldValue;
        }

        public string Url
        {
            get { return m_url; }
            set { m_url = value; }
        }

        public string Description
        {
            get { return m_description; }
            set { m_description = value; }
        }

        public override string ToString()
        {
            return (m_url ?? "") + ", " + (m_description ?? "");
        }
    }

    /// <summary>
    /// A value of several columns, stored as ";#a;#b;#".
    /// </summary>
    public partial class SPFieldMultiColumnValue
    {
        private readonly List<string> m_values = new List<string>();

        public SPFieldMultiColumnValue()
        {
        }

        public SPFieldMultiColumnValue(string fieldValue)
        {
            if (!string.IsNullOrEmpty(fieldValue))
            {
                m_values.AddRange(fieldValue.Trim().TrimStart(';', '#').Split(new string[] { ";#" }, StringSplitOptions.None));
                if (m_values.Count > 0 && m_values[m_values.Count - 1].Length == 0)
                {
                    m_values.RemoveAt(m_values.Count - 1);
                }
            }
        }

        public int Count
        {
            get { return m_values.Count; }
        }

        public string this[int index]
        {
            get { return m_values[index]; }
            set { m_values[index] = value; }
        }

        public void Add(string value)
        {
            m_values.Add(value);
        }

        public override string ToString()
        {
            return ";#" + string.Join(";#", m_values.ToArray()) + ";#";
        }

        /// <summary>
        /// A stored text becomes a value, as SPListItem gives it for such fields.
        /// </summary>
        public static explicit operator SPFieldMultiColumnValue(string fieldValue)
        {
            return new SPFieldMultiColumnValue(fieldValue);
        }
    }
}
