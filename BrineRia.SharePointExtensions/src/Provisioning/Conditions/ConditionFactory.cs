/*
 * Static builders for ICondition trees. Conditions are either parsed from XML by RuleLoader or
 * assembled in code from the constant TrueCondition and FalseCondition, a NotCondition wrapper, a
 * ConditionSequence for AND and a OneOfCondition for OR. The group-membership builders turn a
 * group list into one IsGroupMemberCondition per group, joined by OR. Every builder returns a new
 * object, and children are added in the order given.
 */
using System.Collections.Generic;

using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    public sealed class ConditionFactory
    {
        /// <summary>
        /// The private constructor keeps the class from being instantiated; all members are static.
        /// </summary>
        private ConditionFactory()
        {}

        #region create from XML

        /// <summary>
        /// Same as the two-argument overload, with null passed as the SetupEnvironment.
        /// </summary>
        public static ICondition Parse(string xml)
        {
            return RuleLoader.ReadConditionFromXml(xml, null);
        }

        public static ICondition Parse(string xml, SetupEnvironment options)
        {
            return RuleLoader.ReadConditionFromXml(xml, options);
        }
        #endregion
        #region create conditions

        public static ICondition CreateTrue()
        {
            return new TrueCondition();
        }

        public static ICondition CreateTrue(string message)
        {
            // The message is wrapped with SetupProperty.Create, so BaseCondition.GetMessage can
            // evaluate it later.
            return new TrueCondition() { ConditionMessage = SetupProperty.Create(message) };
        }

        public static ICondition CreateFalse()
        {
            return new FalseCondition();
        }

        public static ICondition CreateFalse(string message)
        {
            return new FalseCondition() { ConditionMessage = SetupProperty.Create(message) };
        }

        public static ICondition Negate(ICondition condition)
        {
            // The given condition becomes the only child of the NotCondition, in a fresh wrapper
            // each call.
            var not = new NotCondition();
            not.AddCondition(condition);
            return not;
        }

        public static ICondition CombineAnd(params ICondition[] conditions)
        {
            // Children are added in array order. An empty array still returns a ConditionSequence
            // with no children.
            var sequence = new ConditionSequence();
            foreach (var condition in conditions)
            {
                sequence.AddCondition(condition);
            }
            return sequence;
        }

        public static ICondition CombineAnd(IEnumerable<ICondition> conditions)
        {
            var sequence = new ConditionSequence();
            foreach (var condition in conditions)
            {
                sequence.AddCondition(condition);
            }
            return sequence;
        }

        public static ICondition CombineOr(params ICondition[] conditions)
        {
            // Children are added in argument order. Passing no arguments gives a OneOfCondition
            // with no children, not the result of CreateFalse.
            var one = new OneOfCondition();
            foreach (var condition in conditions)
            {
                one.AddCondition(condition);
            }
            return one;
        }

        public static ICondition CombineOr(IEnumerable<ICondition> conditions)
        {
            var one = new OneOfCondition();
            foreach (var condition in conditions)
            {
                one.AddCondition(condition);
            }
            return one;
        }

        /// <param name="groups">group names separated with ';'</param>
        public static ICondition CreateGroupMembers(string groups)
        {
            return CreateGroupMembers(groups, false);
        }
        public static ICondition CreateGroupMembers(string groups, bool isExplicitMember)
        {
            // The string is split by CommonUtility.SplitParameterList, and the resulting names are
            // handled by the IEnumerable overload below.
            return CreateGroupMembers(
                Utilities.CommonUtility.SplitParameterList(groups),
                isExplicitMember);
        }

        public static ICondition CreateGroupMembers(IEnumerable<string> groups)
        {
            return CreateGroupMembers(groups, false);
        }

        public static ICondition CreateGroupMembers(IEnumerable<string> groups, bool isExplicitMember)
        {
            // Only a null list short-circuits to a FalseCondition. An empty list falls through and
            // returns a OneOfCondition with no children.
            if (groups == null)
            {
                return CreateFalse();
            }

            var one = new OneOfCondition();

            foreach (var group in groups)
            {
                // Each name gets its own IsGroupMemberCondition with the same Explicit flag.
                // Because they are joined by OR, the user qualifies through membership in any one
                // of the listed groups.
                IsGroupMemberCondition cond = new IsGroupMemberCondition();
                cond.Group = SetupProperty.Create(group);
                cond.Explicit = isExplicitMember;
                one.AddCondition(cond);
            }
            return one;
        }

        #endregion
    }
}
