/*
 * Base for setup values that are produced only when an optional condition passes: the explicit
 * IValue.GetValue checks the condition set through IConditional and then hands off to the
 * subclass's protected GetValue, while BaseSimpleValue lets subclasses ignore the old value.
 */
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Values {
	public abstract class BaseValue : IValue, IConditional {
		private ICondition condition;

		private string m_key;

		protected BaseValue(string name) {
			m_key = name;
		}

		public string Name { get => m_key; set => m_key = value; }

		object IValue.GetValue(SetupContext context, object oldValue) {
			if (!CheckCondition(context)) {
				return null;
			}

			return GetValue(context, oldValue);
		}

		/// <summary>
		/// No condition means pass; a condition that throws is logged and counts as failed, so the
		/// value comes out null.
		/// </summary>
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

		protected abstract object GetValue(SetupContext context, object oldValue);

		void IConditional.SetCondition(ICondition condition) {
			this.condition = condition;
		}
	}

	public abstract class BaseSimpleValue : BaseValue {
		protected BaseSimpleValue(string name)
			: base(name) {
		}

		protected override object GetValue(SetupContext context, object oldValue) {
			return GetValue(context);
		}

		protected abstract object GetValue(SetupContext context);
	}
}
