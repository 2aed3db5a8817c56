using System;
using System.Collections.Generic;

namespace BrineRia.Common.Utils.Args
{
    /// <summary>
    /// A command line option with a short and a long name, e.g. "-u" and "--url".
    /// </summary>
    public abstract class Option
    {
        private readonly string m_shortForm;
        private readonly string m_longForm;

        /// <summary>
        /// Creates an option named <paramref name="shortForm"/> and <paramref name="longForm"/> (without dashes).
        /// </summary>
        protected Option(string shortForm, string longForm)
        {
            // Names are compared exactly and case-sensitively. A null form never matches, since a
            // parsed name is never null.
            m_shortForm = shortForm;
            m_longForm = longForm;
        }

        /// <summary>
        /// The short name, without dash.
        /// </summary>
        public string ShortForm
        {
            get { return m_shortForm; }
        }

        /// <summary>
        /// The long name, without dashes.
        /// </summary>
        public string LongForm
        {
            get { return m_longForm; }
        }

        /// <summary>
        /// True if the option is followed by a value.
        /// </summary>
        public abstract bool WantsValue { get; }

        /// <summary>
        /// Takes one occurrence of the option; <paramref name="value"/> is null for an option that wants no value.
        /// </summary>
        protected internal abstract void SetValue(string value);
    }

    /// <summary>
    /// An option with a text value; null when it is not given.
    /// </summary>
    public sealed class StringOption : Option
    {
        private string m_value;

        /// <summary>
        /// Creates the option.
        /// </summary>
        public StringOption(string shortForm, string longForm)
            : base(shortForm, longForm)
        {
        }

        /// <summary>
        /// The given value (the last one if given more than once).
        /// </summary>
        public string Value
        {
            get { return m_value; }
        }

        /// <inheritdoc/>
        public override bool WantsValue
        {
            // A StringOption given as the last argument without '=' throws a missing-value error.
            get { return true; }
        }

        /// <inheritdoc/>
        protected internal override void SetValue(string value)
        {
            // A later occurrence replaces the earlier value.
            m_value = value;
        }
    }

    /// <summary>
    /// A switch: true when it is given.
    /// </summary>
    public sealed class BooleanOption : Option
    {
        private bool m_value;

        /// <summary>
        /// Creates the option.
        /// </summary>
        public BooleanOption(string shortForm, string longForm)
            : base(shortForm, longForm)
        {
        }

        /// <summary>
        /// True if the switch was given (without value, or with a true value as in "-w=true").
        /// </summary>
        public bool Value
        {
            get { return m_value; }
        }

        /// <inheritdoc/>
        public override bool WantsValue
        {
            get { return false; }
        }

        /// <inheritdoc/>
        protected internal override void SetValue(string value)
        {
            // No value means true. A value after '=' decides through ConvertUtils.ParseBoolean,
            // and a later occurrence overrides an earlier one.
            m_value = value == null || ConvertUtils.ParseBoolean(value);
        }
    }

    /// <summary>
    /// An option that may be given several times; it collects all values.
    /// </summary>
    public sealed class StringArrayOption : Option
    {
        private readonly List<string> m_values = new List<string>();

        /// <summary>
        /// Creates the option.
        /// </summary>
        public StringArrayOption(string shortForm, string longForm)
            : base(shortForm, longForm)
        {
        }

        /// <summary>
        /// The given values in order; empty when the option is not given.
        /// </summary>
        public string[] Value
        {
            // ToArray returns a copy, so callers cannot change the collected values.
            get { return m_values.ToArray(); }
        }

        /// <inheritdoc/>
        public override bool WantsValue
        {
            get { return true; }
        }

        /// <inheritdoc/>
        protected internal override void SetValue(string value)
        {
            // Every occurrence appends in command line order, duplicates included, so "-i a -i b"
            // gives { "a", "b" }.
            m_values.Add(value);
        }
    }
}
