/*
 * Sets one web property bag entry, saving only when the value differs or the key is missing.
 * Subclasses give the key and value; a parent may supply the bag and batch the save.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	public abstract class BaseWebPropertySetupAction : SetupAction
	{
		protected BaseWebPropertySetupAction(string name) : base(name)
		{
		}

		protected abstract string GetKey(SetupContext ctx);

		protected abstract string GetValue(SetupContext ctx);

		protected override SetupActionResult Execute(SetupContext ctx)
		{
			var properties = ctx.GetSubobject<SPPropertyBag>();
			if (properties == null)
				properties = ctx.Web.Properties;

			bool changed = false;

			string key = this.GetKey(ctx);
			var value = this.GetValue(ctx);

			if (properties.ContainsKey(key))
			{
				string oldValue = properties[key];
				if (oldValue != value)
				{
					properties[key] = value;
					changed = true;
				}
			}
			else
			{
				properties[key] = value;
				changed = true;
			}

			if (changed)
			{
				// With no UpdateByParent value this action saves the bag itself; when a parent has
				// set it, the action only flags the parent to save once.
				if (!ctx.UpdateByParent.HasValue)
				{
					properties.Update();
				}
				else
				{
					ctx.UpdateByParent = true;
				}
			}

			return SetupActionResult.Create(changed);
		}
	}
}
