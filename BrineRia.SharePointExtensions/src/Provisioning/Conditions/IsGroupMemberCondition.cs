using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    /// <summary>
    /// This condition tests if the current user is a member of the given SharePoint group e.g. 'Visitor'.
    /// </summary>
    /// <remarks>
    /// For more information you can start with <see cref="SPWeb.CurrentUser"/>.
    /// </remarks>
    [SetupCondition("IsGroupMember")]
    public sealed class IsGroupMemberCondition : BaseCondition
    {
        public IsGroupMemberCondition()
            : base("IsGroupMember")
        {
        }

        /// <summary>
        /// The name of the group
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        public SetupProperty Group { get; set; }
      
        /// <summary>
        /// Test for explicit membership. 
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        public bool Explicit { get; set; }

        public override bool Check(SetupContext ctx)
        {
            bool result = false;

            // groups
            var groupStr = ctx.Eval(Group);

            // If no group or association is found, the result stays false.
            var spGroup = PrincipalUtility.FindGroupOrAssociation(ctx.Web, groupStr, true);
            if (spGroup != null)
            {
                // ExplicitlyContainsCurrentUser ignores membership that comes through a domain
                // group. ContainsCurrentUser counts it.
                if (Explicit)
                {
                    result = spGroup.ExplicitlyContainsCurrentUser;                    
                }
                else
                {
                    result = spGroup.ContainsCurrentUser;
                }
            }

            return result;
        }
    }
}
