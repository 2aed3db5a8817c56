/*
 * Applies the 24-hour clock flag and the time zone to the context web's regional settings. A
 * setting is changed only when its property is set and its value differs. The web is saved once if
 * anything changed.
 */
using System.ComponentModel;
using System.Linq;
using System.Management.Automation;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("WebRegionalSettings")]
    public sealed class WebRegionalSettingsSetupAction : SetupAction
    {
        public WebRegionalSettingsSetupAction() : base("WebRegionalSettings") {}

        [SetupProperty(false)]
        [Browsable(true)]
        public ICondition Time24 { get; set; }

        [Browsable(true)]
        [SetupProperty(false)]
        public SetupProperty TimeZone { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            return SetupActionResult.Create(UpdateSubweb(ctx, ctx.Web));
        }

        private bool UpdateSubweb(SetupContext ctx, SPWeb web)
        {
            bool changed = false;

            if (Time24 != null)
            {
                var time24 = ctx.Check(Time24);
                // Writes only on a difference, so a repeated run reports no change.
                if (web.RegionalSettings.Time24 != time24)
                {
                    web.RegionalSettings.Time24 = time24;
                    ctx.Log.Info($"- Set Time24={time24}");
                    changed = true;
                }
            }

            // The time zone can be given by numeric ID or by exact description. A value that
            // matches nothing is skipped without an error.
            if (TimeZone != null)
            {
                var timezoneStr = ctx.Eval(TimeZone);
                var timezone = FindTimezone(timezoneStr);
                if (timezone != null && web.RegionalSettings.TimeZone.ID != timezone.ID)
                {
                    // The ID is set on the existing TimeZone object of RegionalSettings, and the
                    // web.Update below saves it.
                    web.RegionalSettings.TimeZone.ID = timezone.ID;
                    ctx.Log.Info($"- Set TimeZone={timezone.Description} [{timezone.ID}]");
                    changed = true;
                }
            }

            if (changed)
            {
                ctx.Log.Info($"Updating regional settings.");
                UnsafeUpdates.Restore(web, () =>
                {
                    web.Update();
                });
            }
            return changed;
        }

        /// <summary>
        /// Text that parses as an integer is matched only by ID, so a numeric string is never tried
        /// as a description. Other text must equal a zone's Description exactly, with case.
        /// Example: '13' finds the zone whose ID is 13, and null if there is none.
        /// </summary>
        private static SPTimeZone FindTimezone(string timezoneStr)
        {
            SPTimeZone timezone = null;
            int timezoneId;
            if (int.TryParse(timezoneStr, out timezoneId))
            {
                timezone = SPRegionalSettings.GlobalTimeZones.Cast<SPTimeZone>().FirstOrDefault(tz => tz.ID == timezoneId);
            }
            else
            {
                timezone = SPRegionalSettings.GlobalTimeZones.Cast<SPTimeZone>().FirstOrDefault(tz => tz.Description == timezoneStr);
            }
            return timezone;
        }
    }
}
