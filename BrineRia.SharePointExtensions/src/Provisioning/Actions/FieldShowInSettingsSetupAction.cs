using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	/// <summary>
	/// Configuration of field properties for showing in the different forms.
	/// </summary>
	[SetupAction("Field-ShowIn")]
	public sealed class FieldShowInSettingsSetupAction : SetupAction
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FieldShowInSettingsSetupAction" /> class.
		/// </summary>
		public FieldShowInSettingsSetupAction()
			: base("Field-ShowIn")
		{
		}

		/// <summary>
		/// Soll das Feld im DisplayForm angezeigt werden?
		/// </summary>
		public bool? DisplayForm { get; set; }

		/// <summary>
		/// Soll das Feld im NewForm angezeigt werden?
		/// </summary>
		public bool? NewForm { get; set; }

		/// <summary>
		/// Soll das Feld im EditForm angezeigt werden?
		/// </summary>
		public bool? EditForm { get; set; }

		/// <summary>
		/// Soll das Feld in den ListSettings angezeigt werden?
		/// </summary>
		public bool? ListSettings { get; set; }
		/// <summary>
		/// Soll das Feld in der Versionsgeschichte angezeigt werden?
		/// </summary>
		public bool? VersionHistory { get; set; }

        /// <summary>
        /// Soll das Feld in Ansichtsformularen angezeigt werden?
        /// </summary>
        public bool? ViewForms { get; set; }

		/// <summary>
		/// Executes the action.
		/// </summary>
		/// <param name="ctx">The context.</param>
		/// <returns></returns>
		protected override SetupActionResult Execute(SetupContext ctx)
		{
			SPField field = ctx.GetSubobject<SPField>();
			bool changed = false;

			// Null leaves a setting untouched. These ShowIn properties are nullable on SPField, so
			// they are compared and assigned as bool? directly.
			if (this.DisplayForm != null)
			{
				if (field.ShowInDisplayForm != this.DisplayForm)
				{
					field.ShowInDisplayForm = this.DisplayForm;
					changed = true;
				}
			}
			if (this.NewForm != null)
			{
				if (field.ShowInNewForm != this.NewForm)
				{
					field.ShowInNewForm = this.NewForm;
					changed = true;
				}
			}
			if (this.EditForm != null)
			{
				if (field.ShowInEditForm != this.EditForm)
				{
					field.ShowInEditForm = this.EditForm;
					changed = true;
				}
			}
			if (this.ListSettings != null)
			{
				if (field.ShowInListSettings != this.ListSettings)
				{
					field.ShowInListSettings = this.ListSettings;
					changed = true;
				}
			}
			if (this.VersionHistory != null)
			{
				// ShowInVersionHistory is a plain bool, hence .Value here, unlike the other ShowIn
				// properties.
				if (field.ShowInVersionHistory != this.VersionHistory.Value)
				{
					field.ShowInVersionHistory = this.VersionHistory.Value;
					changed = true;
				}
			}
			if (this.ViewForms != null)
			{
				if (field.ShowInViewForms != this.ViewForms)
				{
					field.ShowInViewForms = this.ViewForms;
					changed = true;
				}
			}

            // NoChange when every property is unset or already matches the field.
            return SetupActionResult.Create(changed ? SetupResultLevel.Default : SetupResultLevel.NoChange);
		}


	}

}
