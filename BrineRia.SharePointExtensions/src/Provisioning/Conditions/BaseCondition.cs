/*
 * Shared base for provisioning conditions. It stores the condition name, which each subclass
 * passes to the constructor, and an optional message, and leaves the actual test to the subclass's
 * Check.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    /// <summary>
    /// Base class for all condition.
    /// </summary>
    public abstract class BaseCondition : ICondition
    {
        private string m_conditionKey;

        private SetupProperty m_conditionMessage;

        protected BaseCondition(string name)
        {
            this.m_conditionKey = name;
        }

        public abstract bool Check(SetupContext context);

        public string ConditionName
        {
            get { return m_conditionKey; }
            set { m_conditionKey = value; }
        }

        public SetupProperty ConditionMessage
        {
            get { return m_conditionMessage; }
            set { m_conditionMessage = value; }
        }

        /// <summary>
        /// Returns null when no message is set. Otherwise the message is evaluated through
        /// context.Eval on every call, so the same condition can yield different text in different
        /// contexts.
        /// </summary>
        internal virtual string GetMessage(SetupContext context)
        {
            if (ConditionMessage != null)
            {                
                return context.Eval(ConditionMessage);
            }
            return null;
        }
    }
}
