/*
 * Adds audit event flags to the site collection's audit settings during provisioning. The
 * requested mask comes from the AuditMask string when it is set, and otherwise from the internal
 * AuditFlags property. Names in the string are split on ';' or ',', parsed case-insensitively into
 * SPAuditMaskType and ORed together. Flags are only ever added, never cleared, and Update runs
 * only when at least one requested flag is missing. Any failure is rethrown as a SetupException
 * naming the site URL and the mask string.
 */
using System;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using System.ComponentModel;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using Microsoft.SharePoint.Administration;
using System.Security.Principal;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Security.Cryptography;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class AuditSetupAction : SetupAction
    {
        protected AuditSetupAction(string name)
            : base(name)
        {
        }

        [Browsable(true)]
        [SetupProperty("AuditMask")]
        public string AuditMask
        {
            get;
            set;
        }

        /// <summary>
        /// Fallback mask, used only when AuditMask is null or empty.
        /// </summary>
        [Browsable(false)]
        internal SPAuditMaskType AuditFlags
        {
            get;
            set;
        }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            string auditMask = null;
            SPSite site = ctx.Site;
            try
            {
                SPAuditMaskType mask = SPAuditMaskType.None;

                if (string.IsNullOrEmpty(AuditMask))
                {
                    mask = AuditFlags;
                }
                else
                {
                    auditMask = AuditMask;
                    if (!string.IsNullOrEmpty(auditMask))
                    {
                        mask = ParseAuditMask(auditMask);
                    }
                }

                SPAudit audit = site.Audit;
                // Checks whether every requested flag is already on. For example, if the site
                // audits View and Update, a request for Update leaves the site unchanged, while a
                // request for Delete adds Delete.
                if ((audit.AuditFlags & mask) != mask)
                {
                    audit.AuditFlags |= mask;
                    audit.Update();
                    ctx.Log.Info(string.Format("Updated audit mask to {0}", mask));
                }
            }
            catch (Exception ex)
            {
                // When the mask came from AuditFlags, auditMask is still null, so the message
                // shows empty quotes.
                throw new SetupException(string.Format("Setting Default Audit Mask '{1}' in site {0} failed.", site.Url, auditMask), ex);
            }
            return null;

        }

        static char[] ListSeparator = new char[] { ';', ',' };

        static SPAuditMaskType ParseAuditMask(string auditNames)
        {
            return ParseAuditMask(auditNames, SPAuditMaskType.None);
        }

        static SPAuditMaskType ParseAuditMask(string auditNames, SPAuditMaskType defaultAuditMask)
        {
            SPAuditMaskType mask = defaultAuditMask;
            if (!string.IsNullOrEmpty(auditNames))
            {
                string[] auditMaskArray = auditNames.Split(ListSeparator);
                foreach (string auditName in auditMaskArray)
                {
                    // An unknown name, or an empty entry such as the middle one in "View;;Delete",
                    // makes Enum.Parse throw. Execute wraps that exception in a SetupException.
                    SPAuditMaskType auditmask = (SPAuditMaskType)Enum.Parse(typeof(SPAuditMaskType), auditName, true);
                    mask = mask | auditmask;
                }
            }
            return mask;
        }
    }

    [SetupAction("Audit")]
    public sealed class GeneralAuditSetupAction : AuditSetupAction
    {
        /// <summary>
        /// Passes "Audit" to the base, matching the tag in the SetupAction attribute.
        /// </summary>
        public GeneralAuditSetupAction()
            : base("Audit")
        {
        }
    }
}
