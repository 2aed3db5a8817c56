/*
 * Supplies the property value by evaluating the configured Value against the context, leaving only
 * the key for subclasses to provide.
 */
using Microsoft.SharePoint;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	public abstract class ValueWebPropertySetupAction : BaseWebPropertySetupAction
	{
		protected ValueWebPropertySetupAction(string name) : base(name)
		{
		}

		[Browsable(true)]
		public SetupProperty Value { get; set; }

		protected override string GetValue(SetupContext ctx)
		{
			return ctx.Eval(this.Value);
		}
	}
}
