/*
 * Provides setup conditions based on fields. FieldCondition finds the SPField in the setup context
 * and hands it to a subclass's CheckField, returning false when the context holds no field.
 * FieldStatusCondition compares the field's hidden, read-only, sealed and deletion flags with
 * optional expected values and requires every supplied one to agree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    public abstract class FieldCondition : BaseCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(FieldCondition));
        private static readonly char[] Separators = new char[] { ',', ';' };

        private string type;

        public FieldCondition(string name)
            : base(name)
        {
        }

        [Browsable(true)]
        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// Subclasses never receive a null field, because a context without an SPField fails here
        /// first.
        /// </summary>
        public override bool Check(SetupContext ctx)
        {
            SPField field = (SPField)ctx.GetSubobjectOfType(typeof(SPField));
            if (field == null)
            {
                return false;
            }

            return this.CheckField(ctx, field);
        }

        protected abstract bool CheckField(SetupContext ctx, SPField field);
    }

    [SetupCondition("FieldStatus")]
    public sealed class FieldStatusCondition : FieldCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(FieldStatusCondition));
        private static readonly char[] Separators = new char[] { ',', ';' };

        public FieldStatusCondition()
            : base("FieldStatus")
        {
        }

        /// <summary>
        /// Each nullable flag is tested only when it is set; null leaves that property
        /// unconstrained.
        /// </summary>
        [Browsable(true)]
        public bool? Hidden { get; set; }

        [Browsable(true)]
        public bool? ReadOnly { get; set; }

        [Browsable(true)]
        public bool? Sealed { get; set; }

        [Browsable(true)]
        public bool? AllowDeletion { get; set; }

        /// <summary>
        /// Starts at true and ANDs in each configured comparison, so with no flags set any field
        /// passes. With Hidden=true and ReadOnly=false, a hidden read-only field fails.
        /// </summary>
        protected override bool CheckField(SetupContext ctx, SPField field)
        {
            bool check = true;

            if (this.Hidden != null)
            {
                check &= this.Hidden.Value == field.Hidden;
            }

            if (this.ReadOnly != null)
            {
                check &= this.ReadOnly.Value == field.ReadOnlyField;
            }

            if (this.Sealed != null)
            {
                check &= this.Sealed.Value == field.Sealed;
            }

            if (this.AllowDeletion != null)
            {
                // A field whose AllowDeletion is unset counts as deletable.
                check &= this.AllowDeletion.Value == field.AllowDeletion.GetValueOrDefault(true);
            }

            return check;
        }
    }
}
