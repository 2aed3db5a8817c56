/*
 * Creates a new page file in the target folder when CompositePageSetupAction.FindItemOrCreate
 * found none, choosing the kind of page by Template and by the folder's library. A numeric
 * Template produces a page through FileUtilityEx.CreateGhostedPage in the folder's document
 * library. Any other Template, or a folder without a library, yields a standard page. Without
 * Template, a folder in a web page library gets a wiki page and any other folder a standard page.
 */
using System;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Erstelle eine Seite aus einer Master-Seite
    /// </summary>
    [Provisioning.Engine.SetupAction("Page")]
    public sealed class GeneralPageSetupAction : CompositePageSetupAction
    {
        /// <summary>
        /// Konstruktor
        /// </summary>
        public GeneralPageSetupAction()
            :base("Page")
        {

        }

        /// <summary>
        /// Template (als GUID oder URL)
        /// </summary>
        public string Template { get; set; }

        /// <summary>
        /// Erstellt das Item auf Grundlage des verfügbaren Kontext (z.B. ein Aspx in einem Dokumenten-Set).
        /// </summary>
        /// <param name="ctx">Kontext</param>
        /// <param name="folder">Zielordner</param>
        /// <param name="fileName">Dateiname inkl. Pfad</param>
        /// <param name="name">Dateiname ohne Pfad (Titel)</param>
        /// <returns>Dateiinstanz</returns>
        protected override SPFile CreateItem(SetupContext ctx, SPFolder folder, string fileName, string name)
        {
            SPWeb web = ctx.Web;
            String template = Template;
            SPFile file = null;
            if (file == null && fileName != null)
            {
                // True when the folder reports a containing document library ID other than
                // Guid.Empty.
                bool inDocSet = !folder.ContainingDocumentLibrary.Equals(Guid.Empty);
                if (template != null)
                {
                    int templateId;
                    // Example: Template "2" parses to 2 and is used as template ID; a GUID or URL
                    // string fails to parse and falls through to a standard page.
                    if (Int32.TryParse(template, out templateId))
                    {
                        var list = FolderUtility.GetDocumentLibrary(folder);
                        if (list != null)
                        {
                            // name is the cleaned page name without path or .aspx extension, while
                            // fileName is the full server-relative URL built by the base class.
                            file = FileUtilityEx.CreateGhostedPage(web, list, templateId, folder, name, false);
                        }
                        else
                        {
                            file = folder.Files.Add(fileName, SPTemplateFileType.StandardPage);
                        }
                    }
                    else
                    {
                        file = folder.Files.Add(fileName, SPTemplateFileType.StandardPage);
                    }
                }
                else if (inDocSet)
                {
                    SPList list = FolderUtility.GetDocumentLibrary(folder);
                    // Only a library based on the web page library template gets a wiki page;
                    // every other library gets a standard page.
                    if (list.BaseTemplate == SPListTemplateType.WebPageLibrary)
                    {
                        file = folder.Files.Add(fileName, SPTemplateFileType.WikiPage);
                    }
                    else
                    {
                        file = folder.Files.Add(fileName, SPTemplateFileType.StandardPage);
                    }
                }
                else
                {
                    file = folder.Files.Add(fileName, SPTemplateFileType.StandardPage);
                }
            }
            return file;
        }
    }
}
