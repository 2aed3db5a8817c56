/*
 * Returns the choices of a choice field as a new list of strings. The field is either the current
 * subobject or, when Field is set, the evaluated name looked up in the current list.
 */
using System.Collections.Generic;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Values {
	[SetupValue("FieldChoices")]
	[DefaultProperty("Field")]
	public sealed class FieldChoicesValue : BaseValue {
		private SetupProperty fieldName;

		public FieldChoicesValue()
			: base("FieldChoices") {
		}

		[Browsable(true)]
		public SetupProperty Field { get => fieldName; set => fieldName = value; }
		
		protected override object GetValue(SetupContext context, object oldValue) {
			SPField field = null;

			if (this.Field == null) {
				field = context.GetSubobject<SPField>();
			}
			else {
				var fieldName = context.Eval(this.Field);
				var list = context.GetSubobject<SPList>();
				if (list != null) {
					field = ItemUtility.TryGetField(list, fieldName);
				}
			}
			// A missing list, an unknown name or a field that is not a choice field all yield null
			// rather than an empty list.
			if (field == null || !(field is SPFieldChoice))
				return null;

			var col = new List<string>();
			foreach (var c in ((SPFieldChoice)field).Choices) {
				col.Add(c);
			}
			return col;
		}
	}
}
