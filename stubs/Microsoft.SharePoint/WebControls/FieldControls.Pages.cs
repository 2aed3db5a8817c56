// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// A field control names its child controls (it is a naming container) and makes them when it loads,
    /// so that a postback reaches them also when the control was added to the page late.
    /// </summary>
    public partial class BaseFieldControl : INamingContainer
    {
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            EnsureChildControls();
        }
    }
}
