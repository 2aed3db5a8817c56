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
			var web = ctx.GetSubobject<SPPropertyBag>();
			if (web == null)
				web = ctx.Web.Properties;

			bool changed = false;

			string key = this.GetKey(ctx);
			var value = this.GetValue(ctx);

			if (web.ContainsKey(key))
			{
				string oldValue = web[key];
				if (oldValue != value)
				{
					web[key] = value;
					changed = true;
				}
			}
			else
			{
				web[key] = value;
				changed = true;
			}

			if (changed)
			{
				if (!ctx.UpdateByParent.HasValue)
				{
					web.Update();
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
