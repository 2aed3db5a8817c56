/*
 * Values that own an ordered list of child values, filled through INestableValue.AddValue.
 * CompositeValue and SingleValueSequence both evaluate the children in insertion order and stop at
 * the first non-null result; SingleValueSequence then passes that result, or null, to
 * ProcessValue.
 */
using System.Collections.Generic;
using System.Text;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Values {
	public abstract class NestableValue : BaseValue, INestableValue {
		private IList<IValue> values;

		protected NestableValue(string name)
			: base(name) {
			values = new List<IValue>();
		}

		void INestableValue.AddValue(IValue value) {
			values.Add(value);
		}

		internal IList<IValue> Values {
			get => values;
		}

		/// <summary>
		/// Renders as "[Name:child | child | ]", with a separator after every child including the
		/// last.
		/// </summary>
		public override string ToString() {
			var sb = new StringBuilder("[");
			sb.Append(Name);
			sb.Append(":");
			foreach (var v in values) {
				sb.Append(v.ToString());
				sb.Append(" | ");
			}
			sb.Append("]");

			return sb.ToString();
		}

        protected abstract override object GetValue(SetupContext context, object oldValue);
    }

	public abstract class CompositeValue : NestableValue, IValue {
		protected CompositeValue(string name)
			: base(name) {
		}

		/// <summary>
		/// For children A returning null and B returning "x", yields "x" and never evaluates any
		/// later child; yields null if every child yields null or the list is empty.
		/// </summary>
		protected object GetInnerValue(SetupContext context, object oldValue) {
			object result = null;

			foreach (var v in this.Values) {
				result = v.GetValue(context, oldValue);
				if (result != null) {
					break;
				}
			}

			return result;
		}
	}

	public abstract class SingleValueSequence : NestableValue, IValue {
		protected SingleValueSequence(string name) : base(name) {
		}

		protected override object GetValue(SetupContext context, object oldValue) {
			object localValue = null;

			foreach (IValue v in Values) {
				localValue = v.GetValue(context, oldValue);
				if (localValue != null) {
					break;
				}
			}

			return ProcessValue(context, localValue);
		}

		protected abstract object ProcessValue(SetupContext context, object value);
	}
}
