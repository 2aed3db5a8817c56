/*
 * Streams script into a page response during a request so a long operation can show progress text.
 * PrepareForStatusUpdateSupport must run first to emit the updateStatus function; each
 * UpdateStatus call then replaces the content of the second div under the element with the fixed
 * id.
 */
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions
{
    public sealed class LongOperationStatusUpdate
    {
        static private string parentTagId = "s4-simple-card-content";
        static private string tagName = "div";
        static private string jsUpdateMsgMethod = "<script type='text/javascript'>function updateStatus(parentId, tagName, msg) {var p = document.getElementById(parentId); var d = p.getElementsByTagName(tagName); d[1].innerHTML = msg;}</script>";

        public static void PrepareForStatusUpdateSupport(Page page)
        {
            WriteText(page, jsUpdateMsgMethod);
        }

        public static void UpdateStatus(Page page, string status)
        {
            // ScriptEncode keeps the status text from breaking out of the quoted script argument,
            // and the flush sends each update at once.
            page.Response.Write("<script type='text/javascript'>updateStatus('" + parentTagId + "', '" + tagName + "', '" + SPEncode.ScriptEncode(status) + "')</script><span>&nbsp;</span>");
            page.Response.Flush();
        }

        static private void WriteText(Page page, string text)
        {
            page.Response.Write(text);
            page.Response.Flush();
        }
    }
}
