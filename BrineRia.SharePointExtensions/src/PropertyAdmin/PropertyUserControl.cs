/*
 * Base user control for editing a SharePoint object's properties through input controls that a
 * PropertyMapper links to property names. As a form delegate, OnFormInit picks the property
 * collection of a feature, web, web application or farm and copies each mapped value into its
 * control. OnFormSave copies control values back and then commits them. SPPropertyBag,
 * SPFeaturePropertyCollection and any IDictionary are handled. An error on one mapping is shown in
 * lblError, if present, and the loop goes on with the next mapping.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using BrineRia.SharePointExtensions.PropertyAdmin;

namespace BrineRia.SharePointExtensions.PropertyAdmin
{
	public abstract class PropertyUserControl : System.Web.UI.UserControl, IFormDelegateControlSource
	{
		/// <summary>
		/// When null, LoadProperties and SaveProperties return without doing anything.
		/// </summary>
		protected PropertyMapper propertyMapping;
		protected Label lblError;

		#region Properties

		private DataUtility m_dataUtil;
		public DataUtility DataUtil
		{
			get
			{
				if (m_dataUtil == null)
				{
					m_dataUtil = new DataUtility();
				}
				return m_dataUtil;
			}
		}

		#endregion

		#region ASP.Net

		protected override void OnLoad(EventArgs e)
		{
			SPControl.GetContextWeb(Context);
			// Binds only on the first request, so values posted back by the user are not
			// overwritten by a rebind.
			if (! Page.IsPostBack)
			{
				DataBind();
			}
		}

		public override void DataBind()
		{
			try
			{
				base.DataBind ();
			}
			catch(Exception err)
			{
				// Binding errors are shown in lblError instead of propagating.
				DisplayError(err.Message);
			}
		}

		protected void LoadProperties(object props)
		{
			// Creates child controls first so mapped controls exist before they are looked up.
			this.EnsureChildControls();
			if (propertyMapping == null)
			{
				return;
			}
			foreach (PropertyMapping mapping in this.propertyMapping.Settings)
			{
				try
				{
					string value = null;

					// load property value
					if (props is SPPropertyBag)
					{
						value = ((SPPropertyBag)props)[mapping.Property];
					}
					else if (props is SPFeaturePropertyCollection)
					{
						SPFeatureProperty property = ((SPFeaturePropertyCollection)props)[mapping.Property];
						if (property != null)
						{
							value = property.Value;
						}
					}
					else if (props is IDictionary)
					{
						// A non-string entry reads as null through "as string" and is skipped; a
						// collection of another type leaves value null, so nothing is loaded.
						value = ((IDictionary)props)[mapping.Property] as string;
					}

					// A property with no value leaves its control unchanged.
					if (value != null)
					{
						// find control, set input value
						Control control = propertyMapping.FindControl(mapping);
						ControlWrapper.SetControlValue(control, value);
					}
				}
				catch(Exception err)
				{
					DisplayError(err.Message);
				}
			}

		}

		protected void SaveProperties(object props)
		{
			this.EnsureChildControls();
			if (propertyMapping == null)
			{
				return;
			}
			if (props == null) return;
			foreach (PropertyMapping mapping in this.propertyMapping.Settings)
			{
				try
				{
					// find control, get input value
					Control control = propertyMapping.FindControl(mapping);

					// set up value
					string value = ControlWrapper.GetControlValue(control);
					// With IsRemoveEmpty, an empty input becomes null and is handled below as no
					// value rather than written as an empty string.
					if (mapping.IsRemoveEmpty && value != null && value.Length == 0)
					{
						value = null;
					}

					// store property value
					if (props is SPPropertyBag)
					{
						if (((SPPropertyBag)props)[mapping.Property] != null)
						{
							if (value != null)
						{
								((SPPropertyBag)props)[mapping.Property] = value;
						}
							else
							{
								((SPPropertyBag)props)[mapping.Property] = value;
							}
						}
						else
						{
							// A new entry is created only when there is a value, so null never
							// adds a key.
							if (value != null)
							{
								((SPPropertyBag)props).Add(mapping.Property, value);
							}
						}
					}
					else if (props is SPFeaturePropertyCollection)
					{
						// Existing feature property: a value overwrites it, while null removes it;
						// a missing one gets a new SPFeatureProperty only when there is a value.
						SPFeatureProperty property = ((SPFeaturePropertyCollection)props)[mapping.Property];
						if (property != null)
						{
							if (value != null)
							{
								property.Value = value;
							}
							else
							{
								((SPFeaturePropertyCollection)props).Remove(mapping.Property);
							}
						}
						else
						{
							if (value != null)
							{
								property = new SPFeatureProperty(mapping.Property, value);
								((SPFeaturePropertyCollection)props).Add(property);
							}
						}
					}
					else if (props is IDictionary)
					{
						// An existing dictionary key is overwritten by a value or removed on null.
						if (((IDictionary)props)[mapping.Property] != null)
						{
							if (value != null)
							{
								((IDictionary)props)[mapping.Property] = value;
							}
							else
							{
								((IDictionary)props)[mapping.Property] = value;
								((IDictionary)props).Remove(mapping.Property);
							}
						}
						else
						{
							if (value != null)
							{
								((IDictionary)props).Add(mapping.Property, value);
							}
						}
					}
				}
				catch(Exception err)
				{
					DisplayError(err.Message);
				}
			}

		}

		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
		}

		/// <summary>
		/// Does nothing without lblError; each call overwrites Text, so only the latest message
		/// stays visible.
		/// </summary>
		private void DisplayError(String msg)
		{
			if (lblError != null)
			{
				lblError.Visible = true;
				lblError.Text = msg;
			}
		}
		#endregion
		#region IFormDelegateControlSource Members

		public void OnFormInit(object objOfInterest)
		{
			// Unsupported object types give null, so nothing is loaded.
			object props = GetProperties(objOfInterest);
			if (props != null)
			{
				LoadProperties(props);
			}
		}

		public void OnFormSave(object objOfInterest)
		{
			object props = GetProperties(objOfInterest);
			if (props != null)
			{
				SaveProperties(props);
				// Controls are copied into the collection first, then changes are committed.
				UpdateProperties(objOfInterest, props);
			}
		}

		/// <summary>
		/// Returns null for a null object or any type other than feature, web, web application or
		/// farm.
		/// </summary>
		object GetProperties(object objOfInterest)
		{
			object props = null;
			if (objOfInterest == null) { return props; }
			// get property bag based on object type
			if (objOfInterest is SPFeature)
			{
				props = ((SPFeature)objOfInterest).Properties;
			}
			else if (objOfInterest is SPWeb)
			{
				props = ((SPWeb)objOfInterest).Properties;
			}
			else if (objOfInterest is SPWebApplication)
			{
				props = ((SPWebApplication)objOfInterest).Properties;
			}
			else if (objOfInterest is SPFarm)
			{
				props = ((SPFarm)objOfInterest).Properties;
			}
			return props;
		}

		void UpdateProperties(object objOfInterest, object props)
		{
			// commit changes
			if (props == null) { return; }
			// Commits through the collection when it is one of the two SharePoint collection
			// types; otherwise it updates the owning web application or farm itself.
			if (props is SPFeaturePropertyCollection)
			{
				((SPFeaturePropertyCollection)props).Update();
			}
			else if (props is SPPropertyBag)
			{
				((SPPropertyBag)props).Update();
			}
			else if (objOfInterest is SPWebApplication)
			{
				((SPWebApplication)objOfInterest).Update();
			}
			else if (objOfInterest is SPFarm)
			{
				((SPFarm)objOfInterest).Update();
			}
		}

		#endregion
	}
}
