/*
 * Lets page controls be given a WebProperty design-time property that pairs each control's ID with
 * a property name, and keeps those pairs as PropertyMapping items in Settings. The designer reads
 * and writes pairs through GetWebProperty and SetWebProperty, and each write raises a change
 * notice to the design host. At run time the mapper renders nothing. Before rendering, it checks
 * once that every mapped ID resolves to a control under its naming container, and throws if one
 * does not. Its view state is the base control state plus the collection's own state.
 */
using System;
using System.ComponentModel;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Reflection;

namespace BrineRia.SharePointExtensions.PropertyAdmin
{
	/// <summary>
	/// ParseChildren(true, "Settings") makes inner markup fill the Settings property rather than
	/// become child controls. ProvideProperty exposes the Get/SetWebProperty pair as the extender
	/// property WebProperty.
	/// </summary>
	[PersistChildren(false), ParseChildren(true, "Settings")]
	[DefaultProperty("Settings")]
	[ProvideProperty("WebProperty", typeof(Control))]
	public class PropertyMapper : 
		System.Web.UI.Control,
		IExtenderProvider
	{
		// Fields
		private bool propertiesChecked;
		/// <summary>
		/// Cached result of ControlPropertiesValid, read only once propertiesChecked is set, so the
		/// lookup runs at most once per instance.
		/// </summary>
		private bool propertiesValid;
		private PropertyMappingCollection settings;
		private string key;

		// Methods
		public PropertyMapper()
		{
		}

		/// <summary>
		/// Offers WebProperty to any control except the page, the form and the button types listed
		/// here; for example a TextBox qualifies and a LinkButton does not. Objects that are not
		/// controls are refused by the final return.
		/// </summary>
		bool IExtenderProvider.CanExtend(object target)
		{
			if (target is Page) return false;

			if (target is HtmlForm) return false;

			if (target is HtmlInputButton) return false;

			if (target is HtmlButton) return false;

			if (target is Button) return false;

			if (target is LinkButton) return false;
			
			if (target is ImageButton) return false;

			if ((target is Control) && !(target is PropertyMapping)) return true;

			return false;
		}

		/// <summary>
		/// Takes the first mapping whose InputControl equals the control's ID; an unmapped control
		/// reports the empty string, matching DefaultValue.
		/// </summary>
		[DefaultValue("")]
		public string GetWebProperty(Control control)
		{
			foreach (PropertyMapping mapping in this.Settings)
			{
				if (control.ID == mapping.InputControl)
				{
					return mapping.Property;
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Null counts as empty. A non-empty value updates the control's mapping or adds one, for
		/// example "Title" on txtTitle adds {txtTitle, Title}. An empty value removes the mapping,
		/// or does nothing if there is none. The designer is notified in every case.
		/// </summary>
		public void SetWebProperty(Control control, string value)
		{
			if (value == null)
			{
				value = string.Empty;
			}

			// search for existing mapping by input control id

			PropertyMapping mapping = null;
			foreach (PropertyMapping m in this.Settings)
			{
				if (m.InputControl == control.ID)
				{
					mapping = m;
					// Only the first mapping for this ID is touched.
					break;
				}
			}

			if (mapping == null)
			{
				if (value != string.Empty)
				{
					mapping = new PropertyMapping();
					mapping.InputControl = control.ID;
					mapping.Property = value;
					this.Settings.Add(mapping);
				}
			}
			else
			{
				if (value != string.Empty)
				{
					mapping.Property = value;
				}
				else
				{
					this.Settings.Remove(mapping);
				}
			}

			this.notifyDesignerOfChange();
		}

		/// <summary>
		/// Acts only in design mode, where a component-changed event lets the designer persist the
		/// edited Settings. Exceptions from the services are caught and ignored, so the edit itself
		/// still completes.
		/// </summary>
		private void notifyDesignerOfChange()
		{
			if (Site != null && Site.DesignMode)
			{
				try
				{
					System.ComponentModel.Design.IDesignerHost host = (System.ComponentModel.Design.IDesignerHost)Site.GetService(typeof(System.ComponentModel.Design.IDesignerHost));
					if (host != null)
					{
						System.ComponentModel.Design.IComponentChangeService service = (System.ComponentModel.Design.IComponentChangeService)host.GetService(typeof(System.ComponentModel.Design.IComponentChangeService));
						if (service != null)
						{
							service.OnComponentChanged(this, null, null, null);
						}
					}
				}
				catch(Exception)
				{
				}
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content), NotifyParentProperty(true), PersistenceMode(PersistenceMode.InnerDefaultProperty)]
		public PropertyMappingCollection Settings
		{
			get
			{
				// Created lazily; if the control already tracks view state, the new collection
				// tracks at once so items added later are saved.
				if (this.settings == null)
				{
					this.settings = new PropertyMappingCollection();
					if (base.IsTrackingViewState)
					{
						((IStateManager)this.settings).TrackViewState();
					}
				}
				return this.settings;
			}
		}

		[Browsable(true)]
		public string Key
		{
			get
			{
				return this.key;
			}
			set
			{
				this.key = value;
			}
		}

		[Browsable(false)]
		public override bool Visible
		{
			get
			{
				return base.Visible;
			}
			set
			{
				base.Visible = value;
			}
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			// Validation only runs when at least one mapping exists; a missing or empty collection
			// skips it.
			if ((this.settings != null) && (this.settings.Count != 0))
			{
				if (!this.PropertiesValid)
				{
					throw new HttpException("One or more settings are invalid for '" + this.ID + "'");
				}
				this.RegisterClientScript();
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
		}

		private void RegisterClientScript()
		{
		}

		protected virtual bool PropertiesValid
		{
			get
			{
				if (!this.propertiesChecked)
				{
					this.propertiesValid = this.ControlPropertiesValid();
					this.propertiesChecked = true;
				}
				return this.propertiesValid;
			}
		}

		/// <summary>
		/// Fails on the first mapping whose InputControl cannot be found; an empty collection is
		/// valid.
		/// </summary>
		protected virtual bool ControlPropertiesValid()
		{
			foreach (PropertyMapping mapping in this.Settings)
			{
				Control c = this.FindControlInContainers(mapping.InputControl);
				if (c == null)
				{
					return false;
				}
			}
			return true;
		}

		internal Control FindControl(PropertyMapping mapping)
		{
			return FindControlInContainers(mapping.InputControl);
		}

		private Control FindControlInContainers(string controlName)
		{
			// The search starts at the mapper's naming container, so mapped IDs are resolved
			// within the same container as the mapper.
			return BrineRia.Common.Utils.WebUtility.FindControlRecursive(this.NamingContainer, controlName);
		}

		private bool DetermineCausesValidation(Control button)
		{
			PropertyInfo info = button.GetType().GetProperty("CausesValidation");
			return ((info != null) && ((bool)info.GetValue(button, null)));
		}

		/// <summary>
		/// Expects the two-element array from SaveViewState: base state at index 0, collection
		/// state at index 1. Null still reaches the base with null, and any other length throws.
		/// </summary>
		protected override void LoadViewState(object savedState)
		{
			object baseState = null;
			object[] settingsState = null;
			if (savedState != null)
			{
				settingsState = (object[])savedState;
				if (settingsState.Length != 2)
				{
					throw new ArgumentException("Invalid view state");
				}
				baseState = settingsState[0];
			}
			
			base.LoadViewState(baseState);
			if ((settingsState != null) && (settingsState[1] != null))
			{
				((IStateManager)this.Settings).LoadViewState(settingsState[1]);
			}
		}

		protected override object SaveViewState()
		{
			object baseState = base.SaveViewState();
			object settingsState = null;
			// Collection state is included only when mappings exist; null is returned when neither
			// part has anything.
			if (settings != null && settings.Count > 0)
			{
				settingsState = ((IStateManager)this.settings).SaveViewState();
			}

			if (baseState != null || settingsState != null)
			{
				return new object[] { baseState, settingsState };
			}
			return null;
		}

		protected override void TrackViewState()
		{
			base.TrackViewState();
			// A collection created later starts tracking in the Settings getter instead.
			if (this.settings != null)
			{
				((IStateManager)this.settings).TrackViewState();
			}
		}

	}
}
