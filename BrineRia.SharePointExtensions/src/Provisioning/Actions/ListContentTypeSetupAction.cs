/*
 * Makes sure a site content type is present in the list from the setup context, runs child actions
 * on the list's copy of it, and can show or hide it in the list's new-item order. The list copy is
 * found with BestMatch against the configured Id. When that match does not derive from the Id, the
 * content type is taken from the parent web's available content types and added to the list.
 * Changes reported by the child actions are saved to the list content type, and ShowInNew rewrites
 * the root folder's unique content type order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("ListContentType")]
    public sealed class ListContentTypeSetupAction : CompositeSetupAction
    {
        public ListContentTypeSetupAction()
            : base("ListContentType")
        {
        }

        [Browsable(true)]
        public string Id { get; set;}

        [Browsable(true)]
        public string Name { get; set; }
        [Browsable(true)]
        public string Description { get; set; }
        [Browsable(true)]
        public string Group { get; set; }

        [Browsable(true)]
        public bool? ShowInNew { get; set; }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();

            SPContentTypeId listCtId = ContentTypeUtility.TryGetContentTypeId(Id);
            SPContentTypeId generatedListCtId = list.ContentTypes.BestMatch(listCtId);

            SPContentType listCt = null;
            if (!generatedListCtId.IsChildOf(listCtId))
            {
                SPContentType ct = list.ParentWeb.AvailableContentTypes[listCtId];
                listCt = list.ContentTypes.Add(ct);
                ctx.Log.Info(String.Format("Added Content Type '{1}' to library {0}", list.Title, listCtId));
            }
            else
            {
                ctx.Log.Debug(String.Format("Content Type '{1}' exist in library {0}", list.Title, listCtId));
                listCt = list.ContentTypes[generatedListCtId];
            }

            SetupActionResult result = null;
            if (listCt != null)
            {
                ctx.Log.Info(String.Format("Execute Content Type {0} ({1}) ...", Id, listCt.Name));
                // Child actions receive the list content type as their context object.
                // Update(false, false) saves their changes without pushing them to child content
                // types.
                result = ExecuteSubactionsForObject(ctx, listCt);

                if (SetupActionResult.HasChanges(result))
                {
                    ctx.Log.Info(String.Format("Updating content type {0} [{1}]", listCt.Name, listCt.Id, list.Version));
                    listCt.Update(false, false);
                }

                // The return value of the visibility change is not merged into result, so it does
                // not affect what this action reports.
                if (ShowInNew != null)
                {
                    ChangeContentTypeVisibility(ctx, list, listCt, ShowInNew.Value);
                }
            }

            return result;
        }

        #region Helper Content Types

        /// <summary>
        /// Rebuilds the root folder's content type order: other entries keep their positions, the
        /// target stays when addToList is true and is dropped otherwise, and a target not yet
        /// listed is appended. With order [Document, Memo] and target Memo, addToList false gives
        /// [Document]; adding Report gives [Document, Memo, Report]. The order is written to
        /// UniqueContentTypeOrder and saved only when changed is set.
        /// </summary>
        private bool ChangeContentTypeVisibility(SetupContext ctx, SPList list, SPContentType listCt, bool addToList)
        {
            bool changed = false;

            SPFolder rootFolder = list.RootFolder;

            List<SPContentType> ctOrder = new List<SPContentType>();
            bool isInList = false;
            foreach (SPContentType ct in rootFolder.ContentTypeOrder)
            {
                if (!ct.Id.Equals(listCt.Id))
                {
                    ctOrder.Add(ct);
                    continue;
                }

                isInList = true;
                if (addToList)
                {
                    ctOrder.Add(ct);
                    continue;
                }

                changed = true;
            }

            if (addToList && !isInList)
            {
                ctOrder.Add(listCt);
                changed = true;
            }

            if (changed)
            {
                rootFolder.UniqueContentTypeOrder = ctOrder;
                rootFolder.Update();

                ctx.Log.Info(String.Format("Changed Content Type Order in library {0}", list.Title));
            }

            return changed;
        }

        /// <summary>
        /// Trys to create a new list content type in the given list.
        /// </summary>
        /// <param name="ctx">SetupContext to use</param>
        /// <param name="list">The parent list</param>
        /// <returns>The new list content type, or null if no new child content type is created</returns>
        private SPContentType TryCreateListContentType(SetupContext ctx, SPList list)
        {
            string name = this.Name;
            if (string.IsNullOrEmpty(name)) return null;
            string description = this.Description;
            string group = this.Group;

            SPContentType childCt = null;

            return childCt;
        }

        #endregion

    }

}
