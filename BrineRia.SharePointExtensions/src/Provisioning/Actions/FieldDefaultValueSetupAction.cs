using System;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	/// <summary>
	/// Konfiguration des DefaultValues eines Feldes
	/// </summary>
	[SetupAction("Field-DefaultValue")]
	[DefaultProperty("Value")]
	public sealed class FieldDefaultValueSetupAction : SetupAction
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FieldDefaultValueSetupAction" /> class.
		/// </summary>
		public FieldDefaultValueSetupAction()
			: base("Field-DefaultValue")
		{
		}

		/// <summary>
		/// Value
		/// </summary>
		public SetupProperty Value { get; set; }

		/// <summary>
		/// Executes the action.
		/// </summary>
		/// <param name="ctx">The context.</param>
		/// <returns></returns>
		protected override SetupActionResult Execute(SetupContext ctx)
		{
			// A field must be in the context. There is no null check before it is dereferenced.
			SPField field = ctx.GetSubobject<SPField>();
			bool changed = false;

			string val = ctx.Eval<string>(Value, field.DefaultValue);
			// The comparison is ordinal and distinguishes null from empty, so switching a null
			// default to "" counts as a change.
			if (!String.Equals(field.DefaultValue, val))
			{
				field.DefaultValue = val;
				changed = true;
			}

            return SetupActionResult.Create(changed ? SetupResultLevel.Default : SetupResultLevel.NoChange);
		}


	}

}
