using System;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	/// <summary>
	/// Konfiguration von WebField (Site-Spalte)
	/// </summary>
	[SetupAction("WebField")]
	public sealed class WebFieldSetupAction : FieldCompositeSetupAction
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="WebFieldSetupAction" /> class.
		/// </summary>
		public WebFieldSetupAction()
			: base("WebField")
		{
		}

		/// <summary>
		/// Determines the fields collection which is relevant
		/// </summary>
		/// <param name="ctx">Context</param>
		/// <returns></returns>
		protected override SPFieldCollection GetFields(SetupContext ctx)
		{
			// Only the fields of this web are used, not those inherited from parent webs.
			return ctx.Web.Fields;
		}

		/// <summary>
		/// Before add.
		/// </summary>
		/// <param name="ctx">The CTX.</param>
		/// <param name="field">The field.</param>
		/// <returns></returns>
		protected override bool BeforeAddField(SetupContext ctx, out SPField field)
		{
			field = null;
			// AvailableFields includes columns from parent webs. A match there returns false with
			// field left null, so no duplicate site column is added here.
			var available = ctx.Web.AvailableFields;
			var upperField = TryGetField(ctx, available);
			if (upperField != null)
			{
				ctx.Log.Info(String.Format(
						"Field '{1}' [{0}] already defined in parent, skip further setup",
						upperField.Id, upperField.InternalName));

				return false;
			}
			return true;
		}

	}
}
