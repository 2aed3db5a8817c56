/*
 * Sets a web property whose key comes from the configured Key and whose value comes from Value,
 * both evaluated against the context on each run.
 */
using Microsoft.SharePoint;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	[SetupAction("WebProperty")]
	public class GenericWebPropertySetupAction : ValueWebPropertySetupAction
	{
		public GenericWebPropertySetupAction() : base("WebProperty")
		{
		}

		[Browsable(true)]
		public SetupProperty Key { get; set; }

		protected override string GetKey(SetupContext ctx)
		{
			return ctx.Eval(this.Key);
		}
	}
}
