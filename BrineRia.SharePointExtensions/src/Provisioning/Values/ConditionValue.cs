/*
 * Exposes a condition's outcome as a value: with no condition set it yields null, otherwise a
 * boxed bool from Check, where a throwing check is logged and yields false.
 */
using System.Text;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Values {
	[SetupValue("Condition")]
	public sealed class ConditionValue : IValue, IConditional {
		private string m_key;
		private ICondition condition;

		public ConditionValue() {
		}

		public string Name { get => m_key; set => m_key = value; }
		
		/// <summary>
		/// Null here differs from false: it means no condition was configured.
		/// </summary>
		object IValue.GetValue(SetupContext context, object oldValue) {
			if (condition == null) {
				return null;
			}

			return CheckCondition(context);
		}

		private bool CheckCondition(SetupContext ctx) {
			if (condition == null) {
				return true;
			}

			var result = false;

			try {
				result = condition.Check(ctx);
			}
			catch (System.Exception ex) {
				ctx.Log.Error($"Failed to check condition.", ex);
			}

			return result;
		}

		void IConditional.SetCondition(ICondition condition) {
			this.condition = condition;
		}

		/// <summary>
		/// Appending a null condition adds nothing, so an unset condition renders as "Condition[]".
		/// </summary>
		public override string ToString() {
			var sb = new StringBuilder();
			sb.Append("Condition[");
			sb.Append(condition);
			sb.Append("]");

			return sb.ToString();
		}
	}
}
