/*
 * Two setup conditions examine how far a page file has been customized. HasPageStatusCondition
 * reads Status as a list of SPCustomizedPageStatus names separated by commas or semicolons, and it
 * matches when the context file's status is any of them. HasPageSetupPathCondition works on the
 * context's file, or else on the file behind the context's view. It considers only pages whose
 * status isn't None and compares their setup path with a list of exact paths or with a regular
 * expression.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using BrineRia.Common.Logging;
using System.IO;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("HasPageStatus")]
    public sealed class HasPageStatusCondition : BaseCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(HasPageStatusCondition));
        private static readonly char[] Separators = new char[] { ',', ';' };

        private string status;

        public HasPageStatusCondition()
            : base("HasPageStatus")
        {
        }

        [Browsable(true)]
        public string Status
        {
            get { return status; }
            set { status = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            SPFile file = (SPFile)ctx.GetSubobjectOfType(typeof(SPFile));
            if (file == null)
            {
                return false;
            }

            bool isMatch = false;

            if (!string.IsNullOrEmpty(this.Status))
            {
                // With Status "Customized;Uncustomized", the split gives two names, each parsed
                // without regard to case, and the first one equal to the file's
                // CustomizedPageStatus ends the loop. An empty Status never matches.
                string[] statuses = this.Status.Split(Separators);

                SPCustomizedPageStatus pageStatus;

                foreach (string s in statuses)
                {
                    pageStatus = (SPCustomizedPageStatus) Enum.Parse(typeof(SPCustomizedPageStatus), s, true);
                    if (pageStatus == file.CustomizedPageStatus)
                    {
                        isMatch = true;
                        break;
                    }
                }
            }

            return isMatch;
        }
    }

    [SetupCondition("HasPageSetupPath")]
    public sealed class HasPageSetupPathCondition : BaseCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(HasPageSetupPathCondition));
        private static readonly char[] Separators = new char[] { ',', ';' };

        private string path;
        private string pattern;

        public HasPageSetupPathCondition()
            : base("HasPageSetupPath")
        {
        }

        [Browsable(true)]
        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        [Browsable(true)]
        public string Pattern
        {
            get { return pattern; }
            set { pattern = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            // A view has no SPFile subobject of its own, so its Url is used to fetch the page file
            // from the context's web.
            SPFile file = ctx.GetSubobject<SPFile>();
            if (file == null)
            {
                SPView view = ctx.GetSubobject<SPView>();
                if (view != null)
                {
                    ctx.Log.Debug(string.Format("Using view file for checking", view.Url));
                    file = ctx.Web.GetFile(view.Url);
                }
                else
                {
                    ctx.Log.Info(string.Format("no file or view for checking page status"));
                    return false;
                }
            }

            bool match = false;

            // Files whose status is None are skipped and never match.
            if (!FileUtilityEx.HasPageStatus(file, SPCustomizedPageStatus.None))
            {
                string setupPath = FileUtilityEx.GetPageSetupPath(file);

                if (!string.IsNullOrEmpty(this.Path))
                {
                    // Path entries are compared without regard to case and are checked first.
                    // Pattern, a regular expression matched without regard to case, is tried only
                    // when no listed path matched, so either test succeeding is enough.
                    string[] paths = CommonUtility.SplitParameterList(this.Path);
                    foreach (string path in paths)
                    {
                        if (path.Equals(setupPath, StringComparison.OrdinalIgnoreCase))
                        {
                            match = true;
                            break;
                        }
                    }
                }

                if (!match && !string.IsNullOrEmpty(this.Pattern))
                {
                    match = Regex.IsMatch(setupPath, this.Pattern, RegexOptions.IgnoreCase);
                }
            }

            return match;
        }
    }
}
