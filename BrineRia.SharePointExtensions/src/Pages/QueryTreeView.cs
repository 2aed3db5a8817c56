/*
 * A tree view whose CreateNode supplies QueryTreeNode instances, so nodes rebuilt from view state
 * carry query data.
 */
using System.Web.UI.WebControls;

namespace BrineRia.SharePointExtensions.Pages {
    public class QueryTreeView : TreeView {

        protected override TreeNode CreateNode() {
            return new QueryTreeNode();
        }
    }
}
