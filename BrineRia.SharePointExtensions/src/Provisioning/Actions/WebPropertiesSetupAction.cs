/*
 * Writes a set of configured key/value pairs into the context web's property bag, or runs nested
 * actions instead. The pairs arrive through IDynamicProperties.SetValue, and the bag is saved once
 * after all writes.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Collections.Generic;
using System.Text;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	[SetupAction("WebProperties")]
	public class WebPropertiesSetupAction : CompositeSetupAction, IDynamicProperties
	{
		private IDictionary<string, object> properties = new Dictionary<string, object>();

		public WebPropertiesSetupAction()
			: base("WebProperties")
		{
		}

		/// <summary>
		/// Nested actions are demanded only when no properties were collected.
		/// </summary>
		protected override bool RequiresActions => this.properties.Count == 0;


		protected override SetupActionResult ExecuteLoop(SetupContext ctx)
		{
			if (this.IsEmpty)
				return this.ExecuteProperties(ctx);

			// With subactions as alternative properties
			return this.ExecuteSubactions(ctx);
		}

		private SetupActionResult ExecuteProperties(SetupContext ctx)
		{
			StringBuilder innerResult = new StringBuilder();
			bool changed = false;

			var properties = this.properties;
			if (properties != null && properties.Count > 0)
			{
				var bag = ctx.Web.Properties;
				foreach (var item in properties)
				{
					var val = CommonUtility.GetValue<string>(ctx, item.Value);
					// An existing key is overwritten even with null; a new key is added only for a
					// non-null value.
					if (bag.ContainsKey(item.Key))
					{
						var rval = bag[item.Key];
						if (rval != val)
						{
							bag[item.Key] = val;
							// The result text lists each written pair, for example "a=1;b=2;".
							innerResult.AppendFormat("{0}={1};", item.Key, val);
							changed = true;
						}
					}
					else
					{
						if (val != null)
						{
							bag[item.Key] = val;
							innerResult.AppendFormat("{0}={1};", item.Key, val);
							changed = true;
						}
					}
				}

				if (changed)
				{
					bag.Update();
				}
			}

			return SetupActionResult.Create(changed, innerResult.ToString());
		}


		private SetupActionResult ExecuteSubactionsWithUpdate(SetupContext ctx, SPPropertyBag properties)
		{
			// The bag is handed to the subactions as their subobject. Setting UpdateByParent to
			// false makes property actions flag their changes instead of saving, so the single
			// Update below covers them all.
			SetupContext subctx = new SetupContext(ctx, (SPWeb)null, properties);
			subctx.UpdateByParent = false;

			var res = this.ExecuteSubactions(subctx);

			if (subctx.UpdateByParent.Value)
			{
				properties.Update();
			}
			return res;
		}

		// IDynamicProperties Members
		void IDynamicProperties.SetValue(string key, object val)
		{
			// A repeated key overwrites the earlier value.
			this.properties[key] = val;
		}
	}
}
