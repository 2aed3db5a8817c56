// The SharePoint host: does SharePoint's part for the project's code, with the stand-in of stubs/Microsoft.SharePoint.
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint.Administration;

namespace SharePointHost
{
    /// <summary>
    /// Prints the farm's document parsers and the web application's settings: zones with anonymous access,
    /// designer settings, limits, blocked file extensions and managed paths.
    /// </summary>
    public static partial class SiteDumper
    {
        private static void WriteDocumentParsers(TextWriter output, SPWebService service)
        {
            foreach (SPDocumentParser parser in service.PluggableParsers.Values)
            {
                output.WriteLine("  document parser " + parser.FileExtension + " " + parser.ProgId);
            }
        }

        private static void WriteWebApplicationSettings(TextWriter output, SPWebApplication webApplication)
        {
            foreach (KeyValuePair<SPUrlZone, SPIisSettings> zone in webApplication.IisSettings)
            {
                if (zone.Value.AllowAnonymous)
                {
                    output.WriteLine("  anonymous " + zone.Key);
                }
            }
            output.WriteLine("  designer " + webApplication.AllowDesigner + " master page editing " + webApplication.AllowMasterPageEditing
                + " declarative workflow " + webApplication.AllowCreateDeclarativeWorkflow);
            output.WriteLine("  maximum file size " + webApplication.MaximumFileSize + " items per throttled operation " + webApplication.MaxItemsPerThrottledOperation
                + " query lookup fields " + webApplication.MaxQueryLookupFields);
            output.WriteLine("  blocked file extensions " + string.Join(",", webApplication.BlockedFileExtensions));
            foreach (SPPrefix prefix in webApplication.Prefixes)
            {
                output.WriteLine("  managed path /" + prefix.Name + " " + prefix.PrefixType);
            }
        }
    }
}
