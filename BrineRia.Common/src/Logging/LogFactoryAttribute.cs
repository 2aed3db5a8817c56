namespace BrineRia.Common.Logging
{
    using System;

    /// <summary>
    /// Names a <see cref="LogFactory"/>; the name is what the configuration key
    /// <c>BrineRia.Logging.Factory</c> selects.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class LogFactoryAttribute : Attribute
    {
        /// <summary>
        /// AllowMultiple lets one factory answer to several names.
        /// </summary>
        private readonly string m_name;

        public LogFactoryAttribute(string name)
        {
            this.m_name = name;
        }

        public string Name
        {
            get { return this.m_name; }
        }
    }
}
