/*
 * Attribute that exempts an assembly, method or property from one SPDisposeCheck rule, recording
 * the rule id and a reason. Several can be applied to one target, and overriding members do not
 * inherit it.
 */
using System;

namespace SPDisposeCheck
{
    /// <summary>
    /// Supress SPDisposeCheck static code analysis rule.)
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Method | AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    public sealed class SPDisposeCheckIgnoreAttribute : Attribute
    {
        private readonly SPDisposeCheckID _id;
        /// <summary>
        /// Text explaining why the rule does not apply to the marked target.
        /// </summary>
        private readonly string _reason;

        public SPDisposeCheckIgnoreAttribute(SPDisposeCheckID Id, string Reason)
        {
            _id = Id;
            _reason = Reason;
        }

        public SPDisposeCheckID Id
        {
            get { return this._id; }
        }

        public string Reason
        {
            get { return this._reason; }
        }

    }
}
