using System;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Basis für Aktion, welche auf SPFile ausgelegt ist
    /// </summary>
    public abstract class CompositePageSetupAction : CompositeFileSetupAction
    {
        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="name">Name</param>
        protected CompositePageSetupAction(string name): base(name)
        {

        }

        /// <summary>
        /// Seitentitel
        /// </summary>
        public string Name { get; set; }


        /// <summary>
        /// Sucht das Item entweder über die ItemID (als Zahl) oder über den ItemPath (als String).
        /// </summary>
        /// <param name="ctx">Kontext</param>
        /// <param name="folder">Liste</param>
        /// <returns>Item</returns>
        protected override SPFile FindItemOrCreate(SetupContext ctx, SPFolder folder)
        {
            SPWeb web = ctx.Web;
            string fileUrl;
            string fileName;
            // With a Name, the target is "<cleaned name>.aspx" in the folder and may be created.
            // Without one, the folder's welcome page is used and is never created.
            if (this.Name != null)
            {
                fileName = ctx.Eval(this.Name);
                // A Name that evaluates to empty means there is no page to configure.
                if (String.IsNullOrEmpty(fileName))
                {
                    return null;
                }
                fileName = UrlUtility.GetCleanFileName(fileName);
                fileUrl = SPUrlUtility.CombineUrl(folder.ServerRelativeUrl, fileName + ".aspx");
                ctx.Log.Debug(String.Format("Configure page {0}", fileUrl));
            }
            else {
                fileName = null;
                fileUrl = folder.WelcomePage;
                // An empty welcome page falls back to default.aspx. A relative one is joined to
                // the folder, so "home.aspx" under "/sites/a/Pages" becomes
                // "/sites/a/Pages/home.aspx". One starting with "/" is used as is.
                if (string.IsNullOrEmpty(fileUrl))
                {
                    fileUrl = SPUrlUtility.CombineUrl(folder.ServerRelativeUrl, "default.aspx");
                }
                else if (!fileUrl.StartsWith("/"))
                {
                    fileUrl = SPUrlUtility.CombineUrl(folder.ServerRelativeUrl, fileUrl);
                }
                ctx.Log.Debug(String.Format("Configure welcome page {0}", fileUrl));
            }

            SPFile item = null;

            // A failing lookup is logged and treated like a missing file.
            try
            {
                item = web.GetFile(fileUrl);
                if (!item.Exists)
                {
                    item = null;
                }
            }
            catch (Exception ex)
            {
                ctx.Log.Info("File not found, try to create ..", ex);
            }

            // Only named pages are created; the full URL goes in as fileName and the bare name as
            // name.
            if (item == null && fileName != null)
            {
                item = this.CreateItem(ctx, folder, fileUrl, fileName);
            }

            return item;
        }

        /// <summary>
        /// Erstellt das Item auf Grundlage des verfügbaren Kontext (z.B. ein Aspx in einem Dokumenten-Set).
        /// </summary>
        /// <param name="ctx">Kontext</param>
        /// <param name="folder">Zielordner</param>
        /// <param name="fileName">Dateiname inkl. Pfad</param>
        /// <param name="name">Dateiname ohne Pfad (Titel)</param>
        /// <returns>Dateiinstanz</returns>
        protected abstract SPFile CreateItem(SetupContext ctx, SPFolder folder, string fileName, string name);
    }
}
