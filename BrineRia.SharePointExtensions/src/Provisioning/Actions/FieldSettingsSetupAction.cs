using System;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	/// <summary>
	/// Configuration of field properties like description, group, hidden, read only etc.
	/// </summary>
	[SetupAction("Field-Settings")]
	public sealed class FieldSettingsSetupAction : SetupAction
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FieldSettingsSetupAction" /> class.
		/// </summary>
		public FieldSettingsSetupAction()
			: base("Field-Settings")
		{
		}
        /// <summary>
        /// @deprecated
        /// Gib der Beschreibung den entsprechenden sprachabhängigen Wert.
        /// Kannst du als Standardbeschreibung nehmen, wenn du noch nicht alle verfügbaren Sprachen zur Verfügung stehen hast.
        /// </summary>
        [Obsolete]
        public SetupProperty Description { get; set; }

        /// <summary>
        /// @deprecated
        /// Gib der Gruppe einen entsprechenden Wert.
        /// </summary>
        [Obsolete]
        public SetupProperty Group { get; set; }

        /// <summary>
        /// Soll das Feld standardmäßig versteckt werden?
        /// </summary>
        public bool? Hidden { get; set; }

        /// <summary>
        /// Soll das Feld versiegelt werden (kundenseitig nicht veränderbar)?
        /// </summary>
        public bool? Sealed { get; set; }

        /// <summary>
        /// Soll das Feld nur lesbar sein?
        /// </summary>
        public bool? ReadOnly { get; set; }

        /// <summary>
        /// Soll das Feld indiziert werden?
        /// </summary>
        public bool? Indexed { get; set; }

        /// <summary>
        /// Soll das Feld auf eindeutigen Werten innerhalb der Liste prüfen?
        /// </summary>
        public bool? UniqueValues { get; set; }

		/// <summary>
		/// Executes the action.
		/// </summary>
		/// <param name="ctx">The context.</param>
		/// <returns></returns>
		protected override SetupActionResult Execute(SetupContext ctx)
		{
			// A field must be in the context, because it is dereferenced without a check.
			SPField field = ctx.GetSubobject<SPField>();
			bool changed = false;

			// The deprecated properties are still applied. A warning is logged on every run in
			// which they are set.
			if (this.Description != null)
			{
				ctx.Log.Warn("Description is deprecated, please use Field-Info");

				string val = ctx.Eval<string>(this.Description);
				if (field.Description != val)
				{
					field.Description = val;
					changed = true;
				}
			}

            if (this.Group != null)
            {
                ctx.Log.Warn("Group is deprecated, please use Field-Info");

                string val = ctx.Eval<string>(this.Group);
                if (field.Group != val)
                {
                    field.Group = val;
                    changed = true;
                }
            }

			// For each nullable flag, null leaves the field setting alone. A value is written only
			// when it differs, so a rerun with the same settings reports NoChange.
			if (Hidden != null)
			{
				bool val = Hidden.Value;
				if (field.Hidden != val)
				{
					field.Hidden = val;
					changed = true;
				}
			}

			if (this.ReadOnly != null)
			{
				bool val = this.ReadOnly.Value;
				if (field.ReadOnlyField != val)
				{
					field.ReadOnlyField = val;
					changed = true;
				}
			}

			if (this.Sealed != null)
			{
				bool val = this.Sealed.Value;
				if (field.Sealed != val)
				{
					field.Sealed = val;
					changed = true;
				}
			}

			if (this.Indexed != null)
			{
				bool val = this.Indexed.Value;
				if (field.Indexed != val)
				{
					field.Indexed = val;
					changed = true;
				}
			}

			if (this.UniqueValues != null)
			{
				bool val = this.UniqueValues.Value;
				if (field.EnforceUniqueValues != val)
				{
					// SharePoint only enforces unique values on an indexed column, so Indexed is
					// switched on first. Because this block runs after the Indexed block,
					// UniqueValues=true overrides an explicit Indexed=false.
					if (val && !field.Indexed) //ensure indexed
					{
						field.Indexed = true;
						changed = true;
					}
					// Turning UniqueValues off leaves Indexed as it is.
					field.EnforceUniqueValues = val;
					changed = true;
				}
			}

            return SetupActionResult.Create(changed ? SetupResultLevel.Default : SetupResultLevel.NoChange);
		}


	}

}
