/*
 * Shared base for user actions. It evaluates the Name property into an account string and can turn
 * that string into an encoded claim, as ClaimType directs. It then looks the principal up in a
 * given web. Subclasses call ResolveUser from Execute. They get back the SPUser, or null when no
 * user is found, and the final name, which they use for logging or for creating the user.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration.Claims;
using System;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class BaseUserSetupAction : SetupAction
    {
        protected BaseUserSetupAction() {}

        public SetupProperty Name { get; set; }

        public string ClaimType { get; set; }

        /// <summary>
        /// Conversion runs only when ClaimType is set and the name is not already an encoded claim.
        /// The userName out value becomes the converted claim, so callers log or ensure the same
        /// string that was searched for.
        /// </summary>
        protected void ResolveUser(SetupContext ctx, SPWeb web, out SPUser user, out string userName)
        {
            user = null;

            userName = GetUserName(ctx);
            if (ClaimType != null && !SPClaimProviderManager.IsEncodedClaim(userName))
            {
                var mgr = SPClaimProviderManager.Local;
                if (mgr != null)
                {
                    // Windows account name is the default. The aliases match case-insensitively
                    // because of ToUpper, so 'group' and 'SecurityGroup' both map to
                    // WindowsSecurityGroupName.
                    var ct = SPIdentifierTypes.WindowsSamAccountName;
                    switch (ClaimType.ToUpper())
                    {
                        case "USER":
                        case "ACCOUNTNAME":
                            ct = SPIdentifierTypes.WindowsSamAccountName;
                            break;
                        case "GROUP":
                        case "SECURITYGROUP":
                            ct = SPIdentifierTypes.WindowsSecurityGroupName;
                            break;
                        case "GROUPSID":
                            ct = SPIdentifierTypes.WindowsSecurityGroupSid;
                            break;
                        case "FORMSUSER":
                            ct = SPIdentifierTypes.FormsUser;
                            break;
                        case "FORMSROLE":
                            ct = SPIdentifierTypes.FormsRole;
                            break;
                        default:
                            // Any other text is parsed as an SPIdentifierTypes member name,
                            // ignoring case. Enum.Parse throws for an unknown name, and nothing in
                            // this method catches that.
                            ct = (SPIdentifierTypes)Enum.Parse(typeof(SPIdentifierTypes), ClaimType, true);
                            break;
                    }
                    userName = mgr.ConvertIdentifierToClaim(userName, ct).ToEncodedString();
                }
            }

            // A null name skips the lookup and leaves user null. An empty string still reaches
            // FindUser.
            if (userName != null)
            {
                user = PrincipalUtility.FindUser(web, userName, true);
            }
        }

        protected virtual string GetUserName(SetupContext ctx)
        {
            string userName = ctx.Eval(Name);            
            // Surrounding whitespace is trimmed. Null and empty values are returned as they are.
            return !string.IsNullOrEmpty(userName) ? userName.Trim() : userName;
        }
    }
}
