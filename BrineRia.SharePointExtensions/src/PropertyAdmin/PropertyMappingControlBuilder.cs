/*
 * Makes parsed PropertyMapping markup drop whitespace between tags instead of keeping it as
 * literals.
 */
using System.Web;
using System.Web.UI;
using System.Web.Util;

namespace BrineRia.SharePointExtensions.PropertyAdmin
{
	public class PropertyMappingControlBuilder : ControlBuilder
	{
		public override bool AllowWhitespaceLiterals()
		{
			return false;
		}
	}


}
