/*
 * Applies major and minor versioning settings and their version limits to the list in the setup
 * context. Each limit is written only while the matching kind of versioning is enabled. Minor
 * versions are handled only for document libraries, and all changes are saved by one update.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("ListVersioning")]
    public sealed class ListVersioningSetupAction : SetupAction
    {
        public ListVersioningSetupAction()
            : base("ListVersioning")
        { }

        public bool? Major { get; set; }

        public int? MajorLimit { get; set; }

        public bool? Minor { get; set; }

        public int? MinorLimit { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();

            bool changed = false;

            if (Major.HasValue)
            {
                if (list.EnableVersioning != Major.Value)
                {
                    // The setter runs before the checks below, so the limit checks see the value
                    // just applied.
                    list.EnableVersioning = Major.Value;

                    changed = true;
                }
            }

            // Limits apply only when versioning ends up enabled; for example, Major false with
            // MajorLimit 10 turns versioning off and skips the limit.
            if (list.EnableVersioning)
            {
                if (MajorLimit.HasValue)
                {
                    if (list.MajorVersionLimit != MajorLimit.Value)
                    {
                        list.MajorVersionLimit = MajorLimit.Value;
                        changed = true;
                    }
                }
            }

            // Minor versions exist only on document libraries, so Minor and MinorLimit are ignored
            // for other lists.
            if (list.BaseType == SPBaseType.DocumentLibrary)
            {
                if (Minor.HasValue)
                {
                    if (list.EnableMinorVersions != Minor.Value)
                    {
                        list.EnableMinorVersions = Minor.Value;

                        changed = true;
                    }
                }

                if (list.EnableMinorVersions)
                {
                    if (MinorLimit.HasValue)
                    {
                        // MinorLimit maps to MajorWithMinorVersionsLimit, the number of major
                        // versions for which draft versions are kept.
                        if (list.MajorWithMinorVersionsLimit != MinorLimit.Value)
                        {
                            list.MajorWithMinorVersionsLimit = MinorLimit.Value;
                            changed = true;
                        }
                    }
                }
            }

            if (changed)
            {
                list.Update();
            }

            // Returns null even when the list was updated.
            return null;
        }
    }
}
