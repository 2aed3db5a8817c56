/*
 * Holds the full type names of eight SharePoint web part classes as strings. WebPartUtility
 * classifies a web part by comparing its runtime type name, or a type string, against these names.
 */
namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
    internal static class WebPartTypeNames
    {
        internal static string ErrorEditor = "Microsoft.SharePoint.WebPartPages.ErrorWebPart";
        internal static string ContentEditor = "Microsoft.SharePoint.WebPartPages.ContentEditorWebPart";
        internal static string ScriptEditor = "Microsoft.SharePoint.WebPartPages.ScriptEditorWebPart";
        internal static string Xml = "Microsoft.SharePoint.WebPartPages.XmlWebPart";
        /// <summary>
        /// WebPartUtility.IsXsltWebpart treats this name and the next three as one group.
        /// </summary>
        internal static string DataForm = "Microsoft.SharePoint.WebPartPages.DataFormWebPart";
        internal static string DataView = "Microsoft.SharePoint.WebPartPages.DataViewWebPart";
        internal static string XsltListView = "Microsoft.SharePoint.WebPartPages.XsltListViewWebPart";
        internal static string XsltListForm = "Microsoft.SharePoint.WebPartPages.XsltListFormWebPart";
    }
}
