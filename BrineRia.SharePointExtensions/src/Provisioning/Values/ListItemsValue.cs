/*
 * Collects one string per item of a SharePoint list, taken from the List property or the current
 * subobject. Items can be filtered by a CAML Query, and each string comes from a named Field or
 * the item's display name, with IgnoreEmpty and Unique pruning the result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Values {
	[SetupValue("ListItems")]
	public sealed class ListItemsValue : BaseValue {

		private SetupProperty listUrl;
		private SetupProperty query;
		private SetupProperty fieldName;
		private string format;
		private bool ignoreEmpty;

		private bool unique;

		public ListItemsValue()
			: base("ListItems") {
		}
		
		[Browsable(true)]
		public SetupProperty List { get => listUrl; set => listUrl = value; }
		[Browsable(true)]
		public SetupProperty Query { get => query; set => query = value; }
		[Browsable(true)]
		public SetupProperty Field { get => fieldName; set => fieldName = value; }
		[Browsable(true)]
		public string Format { get => format; set => format = value; }
		[Browsable(true)]
		public bool IgnoreEmpty { get => ignoreEmpty; set => ignoreEmpty = value; }
		[Browsable(true)]
		public bool Unique { get => unique; set => unique = value; }

		protected override object GetValue(SetupContext ctx, object oldValue) {
			var  web  = ctx.Web;

			SPList list;;

			if (this.List != null) {
				list = ListUtilityEx.GetList(ctx, ctx.Eval(List));
			}else {
				list = ctx.GetSubobject<SPList>();
			}

			if (list == null) {
				return null;
			}

			SPField field = null;

			if (Field != null) {
				var n = ctx.Eval(Field);
				field = ItemUtility.TryGetField(list, n);
			}

			var col = new List<string>();
			var q = new SPQuery();
			// Recursive scope makes the query return items inside folders too, not just those at
			// the root level.
			q.ViewAttributes = "Scope='Recursive'";

			if (Query != null) {
				q.Query = ctx.Eval(Query);
			}
			// With a resolved field only that column is requested; otherwise mandatory columns are
			// included, and a field name that did not resolve also ends up on this path and falls
			// back to DisplayName.
			if (field != null) {
				q.ViewFields = CamlQuery.BuildViewFields(field.InternalName);
			}else {
				q.IncludeMandatoryColumns = true;
			}

			var items = list.GetItems(q);

			foreach (SPListItem itm in items) {
				string f;
				if (field != null) {
					f = ItemUtility.GetValueAsString(itm, field, Format);
				}else {
					f = itm.DisplayName;
				}

				// With IgnoreEmpty and Unique set, item values "A", "", "A" give ["A"]; Unique
				// checks by linear search, so the cost grows with the square of the item count.
				if (string.IsNullOrEmpty(f) && IgnoreEmpty) {
					continue;
				}

				if (Unique && col.Contains(f)) {
					continue;
				}
				col.Add(f);
			}

			return col;
		}

		public override string ToString() {
			var sb = new System.Text.StringBuilder("{");

			sb.Append("}");

			return sb.ToString();
		}
	}
}
