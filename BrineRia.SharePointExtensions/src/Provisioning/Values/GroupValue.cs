/*
 * Group values pick one of the current web's associated owner, member or visitor groups in a
 * subclass. They return it as an SPGroup or, when Format is set, as whatever
 * SharePointUtility.FormatGroup makes of it.
 */
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Values {
	public abstract class BaseGroupValue : BaseValue {
		private string format;
		
		public BaseGroupValue(string name)
			: base(name) {
		}

		/// <summary>
		/// Receives the old value, though each subclass here uses only the context's Web.
		/// </summary>
		protected abstract SPGroup GetGroup(SetupContext ctx, object oldValue);

		[Browsable(true)]
		public string Format { get => format; set => format = value; }

		protected override object GetValue(SetupContext context, object oldValue) {
			SPGroup group = GetGroup(context, oldValue);

			// A web without the chosen associated group yields null before any formatting.
			if (group == null)
				return null;
				
			if (Format == null) {
				return group;
			}
			// The Format string is passed through unchanged; its meaning lies with FormatGroup.
			return SharePointUtility.FormatGroup(group, Format);
		}
	}
	
	[SetupValue("AssociatedOwnerGroup")]
	public sealed class AssociatedOwnerGroupValue : BaseGroupValue {
		public AssociatedOwnerGroupValue() : base("AssociatedOwnerGroup") {
		}

		protected override SPGroup GetGroup(SetupContext context, object oldValue) {
			return context.Web.AssociatedOwnerGroup;
		}
	}
	
	[SetupValue("AssociatedMemberGroup")]
	public sealed class AssociatedMemberGroupValue : BaseGroupValue {
		public AssociatedMemberGroupValue() : base("AssociatedMemberGroup") {
		}

		protected override SPGroup GetGroup(SetupContext context, object oldValue) {
			return context.Web.AssociatedMemberGroup;
		}
	}
	
	[SetupValue("AssociatedVisitorGroup")]
	public sealed class AssociatedVisitorGroupValue : BaseGroupValue {
		public AssociatedVisitorGroupValue() : base("AssociatedVisitorGroup") {
		}

		protected override SPGroup GetGroup(SetupContext context, object oldValue) {
			return context.Web.AssociatedVisitorGroup;
		}
	}
}
