/*
 * Two setup conditions match the SPField in the setup context. IsFieldCondition accepts lists of
 * field GUIDs and internal names separated by commas or semicolons, and it matches when the
 * field's ID or internal name appears in either list. IsFieldTypeCondition compares the field's
 * TypeAsString with a list of type names, ignoring case. A context without a field fails both
 * conditions.
 */
using System;
using BrineRia.Common.Logging;
using System.ComponentModel;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("IsFieldId")]
    public sealed class IsFieldCondition : BaseCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsFieldCondition));
        private static readonly char[] Separators = new char[] { ',', ';' };

        private string id;
        private string internalName;

        public IsFieldCondition()
            : base("IsFieldId")
        {
        }

        [Browsable(true)]
        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        [Browsable(true)]
        public string InternalName
        {
            get { return internalName; }
            set { internalName = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            SPField field = (SPField)ctx.GetSubobjectOfType(typeof(SPField));
            if (field == null)
            {
                return false;
            }

            bool match = false;

            // IDs are checked first, and the method returns at the first equal GUID. Id "{guid1};
            // guid2" splits into two entries, which are trimmed before parsing.
            if (!string.IsNullOrEmpty(this.Id))
            {
                Guid fieldId = field.Id;
                string[] ids = Id.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                foreach (string id in ids)
                {
                    if (fieldId == new Guid(id.Trim()))
                    {
                        match = true;
                        return match;
                    }
                }
            }

            // Internal names are reached only when no ID matched, and they are compared without
            // regard to case, so "title" matches a field named Title.
            if (!string.IsNullOrEmpty(this.InternalName))
            {
                string fieldIname = field.InternalName;
                string[] inames = InternalName.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                foreach (string iname in inames)
                {
                    if (fieldIname.Equals(iname.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        match = true;
                        return match;
                    }
                }
            }

            return match;
        }
    }

    [SetupCondition("IsFieldType")]
    public sealed class IsFieldTypeCondition : BaseCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsFieldTypeCondition));
        private static readonly char[] Separators = new char[] { ',', ';' };

        private string type;

        public IsFieldTypeCondition()
            : base("IsFieldType")
        {
        }

        [Browsable(true)]
        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            SPField field = (SPField)ctx.GetSubobjectOfType(typeof(SPField));
            if (field == null)
            {
                return false;
            }

            // TypeAsString gives the field's type name as text, so custom field types can be named
            // here as well.
            string fieldType = field.TypeAsString;

            bool match = false;

            // Empty entries from doubled separators are dropped, so "Text;;Note" tests Text and
            // Note, and each entry is trimmed before the comparison.
            string[] types = Type.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            foreach (string type in types)
            {
                if (fieldType.Equals(type.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    match = true;
                    break;
                }
            }

            return match;        
        }
    }
}
