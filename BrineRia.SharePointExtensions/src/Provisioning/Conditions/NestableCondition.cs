using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    /// <summary>
    /// Base for conditions that combine child conditions. Children are kept in the order they were
    /// added, and null or duplicate entries are not rejected.
    /// </summary>
    public abstract class NestableCondition : BaseCondition, INestableCondition
    {
        private IList<ICondition> conditions;

        /// <summary>
        /// Check whether the current condition is matched
        /// </summary>
        /// <returns></returns>
        public abstract override bool Check(Engine.SetupContext context);

        /// <summary>
        /// Constructor method
        /// </summary>
        /// <param name="name">Name of the condition</param>
        protected NestableCondition(string name)
            : base(name)
        {
            this.conditions = new List<ICondition>();
        }

        /// <summary>
        /// Adds a condition to the current instance
        /// </summary>
        /// <param name="condition"></param>
        public void AddCondition(ICondition condition)
        {
            this.conditions.Add(condition);
        }

        /// <summary>
        /// Returns the list of the nested conditions
        /// </summary>
        public IList<ICondition> Conditions
        {
            get { return this.conditions; }
        }

        /// <summary>
        /// Evaluates the warning message associated with the condition 
        /// when it is not matched
        /// </summary>
        /// <param name="context">A <see cref="SetupContext"/> representing the current context</param>
        internal override string GetMessage(Engine.SetupContext context)
        {
            // A message set on this condition itself takes precedence. Children are consulted only
            // when it yields null.
            string msg = base.GetMessage(context);

            if (msg == null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (ICondition c in this.conditions)
                {
                    // For NotAndCondition and NotOrCondition, the messages of the children that
                    // passed are collected; for every other combination, those of the children
                    // that failed. Each child is checked again here rather than reusing an earlier
                    // result.
                    if (c.Check(context) == (this is NotAndCondition || this is NotOrCondition) && c is BaseCondition)
                    {
                        string conditionMessage = ((BaseCondition)c).GetMessage(context);
                        if (conditionMessage != null)
                        {
                            sb.Append(conditionMessage);
                            sb.Append("\n");
                        }
                    }
                }
                // If no child gave a message, msg stays null, so the combination reports no
                // message at all.
                if (sb.Length > 0)
                    msg = sb.ToString();
            }
            return msg;
        }

        /// <summary>
        /// Returns the string representation of the current instance
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("[");
            foreach (ICondition c in this.conditions)
            {
                sb.Append(c.ToString());
                sb.Append(" | ");
            }
            sb.Append("]");
            return sb.ToString();
        }
    }
}
