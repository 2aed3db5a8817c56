// The SharePoint host: does SharePoint's part for the project's code, with the stand-in of stubs/Microsoft.SharePoint.
using System.IO;
using Microsoft.SharePoint;

namespace SharePointHost
{
    /// <summary>
    /// The custom actions of a site collection, web or list.
    /// </summary>
    public static partial class SiteDumper
    {
        private static void WriteCustomActions(TextWriter output, string indent, SPUserCustomActionCollection actions)
        {
            foreach (SPUserCustomAction action in actions)
            {
                output.WriteLine(indent + "custom action " + action.Name + " at " + action.Location + Setting("title", action.Title)
                    + Setting("description", action.Description) + Setting("group", action.Group) + Setting("url", action.Url)
                    + Setting("image", action.ImageUrl) + Setting("script", action.ScriptSrc) + Setting("script block", action.ScriptBlock)
                    + Setting("command UI", action.CommandUIExtension) + (action.Sequence == 0 ? "" : " sequence " + action.Sequence)
                    + (action.Rights == SPBasePermissions.EmptyMask ? "" : " rights " + action.Rights));
            }
        }
    }
}
