/*
 * A condition whose outcome is a boolean read from a setup property, evaluated against the context
 * on every check. The internal constructor wraps an IValue into that property so code can build it
 * without configuration.
 */
using System.ComponentModel;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Values;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("Dynamic")]
	public sealed class DynamicValueCondition : BaseCondition
	{

		public DynamicValueCondition()
			: base("Dynamic")
		{
		}

		internal DynamicValueCondition(IValue value)
			: this()
		{
			this.Value = SetupProperty.Create (value);
		}

		[Browsable (true)]
		public SetupProperty Value {
			get;
			set;
		}

		public override bool Check(SetupContext ctx)
		{
			return SetupProperty.GetValue<bool>(this.Value, ctx);
		}

		
		public override string ToString()
		{
			return "Dynamic";
		}

	}
}
