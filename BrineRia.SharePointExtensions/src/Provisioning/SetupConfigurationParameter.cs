/*
 * Describes one configurable parameter: its name, type, value, whether it is required, and an
 * optional list of choices. Every setter is internal to the assembly.
 */
using System.Collections.Generic;

namespace BrineRia.SharePointExtensions.Provisioning
{
	public sealed class SetupConfigurationParameter
	{

		/// <summary>
		/// A name-only parameter defaults to the Text type with a null value.
		/// </summary>
		internal SetupConfigurationParameter(string parameterName)
			: this(parameterName, SetupConfigurationType.Text, null)
		{ }

		internal SetupConfigurationParameter(string name, SetupConfigurationType type, object value)
		{
			this.name = name;
			this.type = type;
			this.value = value;
		}

		private string name;

		/// <summary>
		///  Get The name of the action
		/// </summary>
		/// 
		public string Name
		{
			get { return this.name; }
			internal set { this.name = value; }
		}

		private SetupConfigurationType type;

		public SetupConfigurationType Type
		{
			get { return type; }
			internal set { type = value; }
		}

		/// <summary>
		/// No constructor sets this, so a parameter is not required unless internal code marks it.
		/// </summary>
		private bool isRequired;

		public bool IsRequired
		{
			get { return isRequired; }
			internal set { isRequired = value; }
		}

		private object value;

		public object Value
		{
			get { return this.value; }
			internal set { this.value = value; }
		}

		/// <summary>
		/// Null unless assigned, so callers must handle a parameter without choices.
		/// </summary>
		private IList<SetupConfigurationParameterItem> choices;

		public IList<SetupConfigurationParameterItem> Choices
		{
			get { return choices; }
			internal set { choices = value; }
		}

	}
}
