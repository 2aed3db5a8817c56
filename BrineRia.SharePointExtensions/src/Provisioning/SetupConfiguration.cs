/*
 * Holds the name and version of a setup definition, plus a list of configurable parameters that
 * assembly-internal code appends one at a time.
 */
using System;
using System.Collections.Generic;

namespace BrineRia.SharePointExtensions.Provisioning
{
	/// <summary>
	/// Represents a setup configuration.
	/// </summary>
	/// 
	public sealed class SetupConfiguration
	{

		private string definitionName;

		private string definitionVersion;
		
		/// <summary>
		/// Stays null until the first AddParameter call, so Parameters returns null for a
		/// configuration that has none.
		/// </summary>
		private IList<SetupConfigurationParameter> parameters;

		/// <summary>
		/// Takes the definition's name and version once, at construction; the parameter list is not
		/// filled here.
		/// </summary>
		internal SetupConfiguration(SetupDefinition definition)
		{
			this.definitionName = definition.Name;
			this.definitionVersion = definition.Version;
		}

		public string DefinitionName
		{
			get { return this.definitionName; }
			internal set { this.definitionName = value; }
		}

		public string DefinitionVersion
		{
			get { return this.definitionVersion; }
			internal set { this.definitionVersion = value; }
		}

		/// <summary>
		/// Gets a list of <b>SetupConfigurationParameter</b> object for configurable parameters.
		/// </summary>
		public IList<SetupConfigurationParameter> Parameters
		{
			get { return this.parameters; }
		}

		internal void AddParameter(SetupConfigurationParameter parameter)
		{
			if (this.parameters == null)
			{
				this.parameters = new List<SetupConfigurationParameter>();
			}
			this.parameters.Add(parameter);
		}

		/// <summary>
		/// Convenience overload that builds the parameter from an action name, type and value, then
		/// appends it through the other overload.
		/// </summary>
		internal void AddParameter(string actionName, SetupConfigurationType type, object value)
		{
			AddParameter(new SetupConfigurationParameter(actionName, type, value));
		}
	}
}
