/*
 * Applies metadata navigation settings to the list in the setup context by handing the work to a
 * handler object whose type name comes from the HandlerType property. The handler is created by
 * reflection and asked first whether the list is enabled for metadata navigation. Only then does
 * the action evaluate the optional hierarchy and key filter properties and pass them to the
 * handler. The handler's boolean answer becomes the action result. A missing handler name or a
 * disabled list yields Ignored, while a type that does not implement the handler interface raises
 * a SetupException.
 */
namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;
    using BrineRia.SharePointExtensions.Provisioning.Conditions;
    using BrineRia.SharePointExtensions.Provisioning.Engine;
    using BrineRia.SharePointExtensions.Provisioning.Utilities;

    /// <summary>
    /// Applies metadata navigation settings to a list.
    /// </summary>
    [SetupAction("List-MetadataNavigation")]
    public sealed class ListMetadataNavigationSetupAction : SetupAction
    {
        public ListMetadataNavigationSetupAction()
            : base("List-MetadataNavigation")
        {
        }

        /// <summary>
        /// Evaluated to a type name for Type.GetType, so it needs an assembly-qualified name unless
        /// the type lives in the calling assembly or mscorlib.
        /// </summary>
        public SetupProperty HandlerType { get; set; }

        [Browsable(true)]
        public SetupProperty NavigationHierarchies { get; set; }

        [Browsable(true)]
        public SetupProperty KeyFilters { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            // Get the MDN settings configuration HandlerType
            string handlerType = ctx.Eval(this.HandlerType);

            if (string.IsNullOrEmpty(handlerType))
            {
                ctx.Log.Warn("HandlerType (IListMetadataNavigationSettingsHandler) must be specified.");
                return SetupActionResult.Create(SetupResultLevel.Ignored);
            }

            ctx.Log.Debug(string.Format("Create an instance of the type '{0}'.", handlerType));
            // The as cast gives null when the created object does not implement
            // IListMetadataNavigationSettingsHandler, and the check below turns that into a
            // SetupException.
            IListMetadataNavigationSettingsHandler mhandler = Activator.CreateInstance(Type.GetType(handlerType)) as IListMetadataNavigationSettingsHandler;
            if (mhandler == null)
            {
                throw new SetupException(string.Format("Failed to create IListMetadataNavigationSettingsHandler instance of the specified type '{0}'", handlerType));
            }

            // Get the current setup action context
            SPList list = ctx.GetSubobject<SPList>();

            // Work only with lists where metadata navigation is enabled
            if (!mhandler.IsEnabled(list))
            {
                ctx.Log.Warn(string.Format("MetadataNavigationSettings are not enabled for the list '{0}'.", list.Title));
                return SetupActionResult.Create(SetupResultLevel.Ignored);
            }

            // Set navigation hierarchies
            IList<string> values = null;
            // An unset property leaves values null, so the handler receives null rather than an
            // empty list and decides what that means.
            if (NavigationHierarchies != null)
            {
                values = SetupProperty.GetValueAsStringCollection(NavigationHierarchies, ctx);
            }

            // Set key filters
            IList<string> filters = null;
            if (KeyFilters != null)
            {
                filters = SetupProperty.GetValueAsStringCollection(KeyFilters, ctx);
            }

            bool setResult =
                mhandler.SetMetadataNavigationSettings(list, values, filters);

            // A false answer from the handler becomes a failed result with no message, and true
            // becomes success with a message naming the list.
            if (!setResult)
            {
                return SetupActionResult.Create(false);
            }
            else
            {
                return SetupActionResult.Create(true, string.Format("MDN settings were set into the list '{0}'.", list.Title));
            }
        }
    }
}
