/*
 * Tests a setup parameter by key. The value comes from the top-level setup context, or from the
 * definition's parameter default when the context lacks the key. It is then compared with the
 * configured Value using ordinal comparison, optionally case-insensitive.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	[SetupCondition("Parameter")]
	public sealed class ParameterCondition : BaseCondition
	{
		public ParameterCondition()
			: base("Parameter")
		{
		}

		private string propertyValue;

		[Browsable (true)]
		public string Key {
			get;
			set;
		}

		[Browsable(true)]
		public string Value {
			get {
				return propertyValue; 
			}
			set {
				propertyValue = value;
			}
		}

		private bool ignoreCase;

		[Browsable(true)]
		public bool IgnoreCase
		{
			get { return this.ignoreCase; }
			set { this.ignoreCase = value; }
		}

		public override bool Check(SetupContext ctx)
		{
			// Parameters are read from the top context, so nested contexts all see the same
			// values; the assert fails when there is none.
			SetupContext topCtx = ctx.GetTopContext();

			Assert.NotNull(topCtx, "Top Context missing");

			object val;

			if (!topCtx.TryGetValue(this.Key, out val))
			{
				SetupDefinition setupDef = topCtx.Definition;
				val = setupDef.Parameters.GetDefaultValue(ctx, this.Key);
			}

			bool cond = false;

			// With no Value configured, the condition only tests that the parameter resolves to
			// something non-null.
			if (this.Value == null)
			{
				cond = (val != null);
			}
			else
			{
				if (val == null)
				{
					// A parameter that resolves to null matches an empty or null Value.
					cond = string.IsNullOrEmpty(this.Value);
				}
				else
				{
					// For a string sequence, one matching element is enough. For example,
					// ["a","B"] with Value "b" and IgnoreCase true passes; an empty sequence
					// fails.
					if (val is IEnumerable<string>)
					{
						var options = (this.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
						foreach (string t in (IEnumerable<string>) val)
						{
							if (String.Equals(t, this.Value, options))
							{
								cond = true;
								break;
							}
						}
					}
					else
					{
						var options = (this.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
						// Other values are compared through ToString, so 5 matches "5" and true
						// matches "True".
						cond = String.Equals(val.ToString(), this.Value, options);
					}
				}
			}
			

			return cond;
		}
		

		public override string ToString()
		{
			return "Parameter";
		}
	}
}
