/*
 * Copies items from a configured gallery into the list found in the setup context, and reports the
 * number copied. A SharePoint context is built from the context web and wrapped in a gallery
 * context. The configuration path and gallery name are evaluated against the setup context, and
 * `GalleryService` builds the gallery manager from them. That manager then does the copy.
 */
using BrineRia.SharePointExtensions.Galleries;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using System;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("CopyItems")]
    public sealed class CopyItemsSetupAction : SetupAction
    {
        public CopyItemsSetupAction()
        {
        }

        public string GalleryConfiguration
        {
            get;
            set;
        }
        public SetupProperty GalleryName
        {
            get;
            set;
        }
        public string CopyOptions
        {
            get;
            set;
        }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();

            SharePointContext spCtx = SharePointContext.CreateContext(ctx.Web);
            GalleryContext gCtx = GalleryContext.GetContext(spCtx);

            string configPath = ctx.Eval(GalleryConfiguration);
            string galleryName = ctx.Eval(GalleryName);
            IGalleryManager gm = GalleryService.Create(gCtx, configPath, galleryName);

            // Without a `CopyOptions` value the copy runs with `GalleryCopyOptions.None`.
            GalleryCopyOptions options = GalleryCopyOptions.None;

            if (CopyOptions != null)
            {
                // The parse ignores case, and `Enum.Parse` also accepts a comma-separated list of
                // names and combines their values. A name that is not in `GalleryCopyOptions`
                // makes it throw `ArgumentException`, so the copy never starts.
                options = (GalleryCopyOptions)Enum.Parse(typeof(GalleryCopyOptions), CopyOptions, true);
            }

            int copied = gm.CopyItems(gCtx, list, options);
            // The level is Success for any count, including zero.
            return SetupActionResult.Create(SetupResultLevel.Success, String.Format("Copied {0} items", copied));
        }
    }
}
