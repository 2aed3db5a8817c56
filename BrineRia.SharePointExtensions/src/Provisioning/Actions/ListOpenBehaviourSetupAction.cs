/*
 * Sets how a list opens its forms and documents: in a dialog or as a full page, and in the browser
 * or in a client application. Only settings that were given and differ from the list's current
 * state are written, and the list is saved once.
 */
using System.Xml.Schema;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("ListOpenBehaviour")]
    public sealed class ListOpenBehaviourSetupAction : SetupAction
    {
        public ListOpenBehaviourSetupAction()
            : base("ListOpenBehaviour")
        { }

        /// <summary>
        /// Null leaves the form behaviour untouched; true means forms open in a dialog.
        /// </summary>
        public bool? OpenInDialog { get; set; }

        public bool? OpenInClient { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();

            bool changed = false;

            if (OpenInDialog.HasValue)
            {
                // NavigateForFormsPages means the opposite of opening in a dialog, so equal values
                // signal a mismatch. For example, OpenInDialog true with NavigateForFormsPages
                // true sets it to false.
                if (list.NavigateForFormsPages == OpenInDialog.Value)
                {
                    list.NavigateForFormsPages = !OpenInDialog.Value;
                    changed = true;
                    ctx.Log.Info(string.Format("Open form pages in dialog: {0}", OpenInDialog));
                }
            }
            // DefaultItemOpen is only handled for document libraries; OpenInClient is ignored on
            // other lists.
            if (list.BaseType == SPBaseType.DocumentLibrary)
            {
                if (OpenInClient.HasValue)
                {
                    // True maps to PreferClient and false to Browser; unlike the dialog setting,
                    // this change is not logged.
                    DefaultItemOpen v = OpenInClient.Value ? DefaultItemOpen.PreferClient : DefaultItemOpen.Browser;
                    if (list.DefaultItemOpen != v)
                    {
                        list.DefaultItemOpen = v;
                        changed = true;
                    }
                }
            }

            if (changed)
            {
                list.Update();
            }

            // Returns null whether or not the list was updated.
            return null;
        }
    }
}
