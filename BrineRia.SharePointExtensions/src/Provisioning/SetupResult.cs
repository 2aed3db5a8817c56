using System;
using System.Collections.Generic;
using BrineRia.SharePointExtensions.Provisioning.Actions;

namespace BrineRia.SharePointExtensions.Provisioning
{
	/// <summary>
	/// Represents the result of a definition provioning. 
	/// </summary>
	public sealed class SetupResult
	{
		/// <summary>
		/// Starts at NoChange and is only ever raised, through AddDetail, to the highest level
		/// among the added details.
		/// </summary>
		private SetupResultLevel level = SetupResultLevel.NoChange;
		private IList<SetupResultDetail> details;
		
		private string definitionName;
		private string definitionVersion;

		internal SetupResult(SetupDefinition definition) 
		{
			// Name and version are copied once, so later edits to the definition do not show here.
			definitionName = definition.Name;
			definitionVersion = definition.Version;
		}

		/// <summary>
		/// Gets the definition name.
		/// </summary>
		/// <value>
		/// The name of the definition.
		/// </value>
		public string DefinitionName 
		{
			get { return definitionName; }
			internal set { definitionName = value; }
		}

		/// <summary>
		/// Gets the definition version.
		/// </summary>
		/// <value>
		/// The version of the definition.
		/// </value>
		public string DefinitionVersion
		{
			get { return definitionVersion; }
			internal set { definitionVersion = value; }
		}

		/// <summary>
		/// Gets the details.
		/// </summary>
		/// <value>The details.</value>
		public IList<SetupResultDetail> Details
		{
			// Stays null until the first detail is added, so callers must handle null rather than
			// an empty list.
			get { return details; }
		}

    /// <summary>
    /// Gets a value indicating the max error level of all Details amd/or the level of this result
    /// </summary>
    /// <value>
    /// The level.
    /// </value>
		public SetupResultLevel Level
		{
			get { return level; }
		}

		/// <summary>
		/// Adds a detail to this result.
		/// </summary>
		/// <param name="detail">The detail.</param>
		internal void AddDetail(SetupResultDetail detail)
		{
			if (details == null)
				details = new List<SetupResultDetail>();
			details.Add(detail);
			// A null detail is still stored in the list but leaves the level unchanged.
			if(detail !=null)
				level = SetupActionResult.MaxLevel(level, detail.Level);

		}
		/// <summary>
		/// Adds a detail to this result.
		/// </summary>
		/// <param name="actionName">Name of the action.</param>
		/// <param name="setupResultLevel">The setup result level.</param>
		/// <param name="message">The message.</param>
		internal void AddDetail(string actionName, SetupResultLevel setupResultLevel, string message) {
			AddDetail(new SetupResultDetail(actionName, setupResultLevel, message));

		}
	}

	/// <summary>
	/// Used to define a result detail issne by a SetupAction.
	/// </summary>
	public sealed class SetupResultDetail
	{
		string actionName;
		string message;
		SetupResultLevel level;

		/// <summary>
		/// Leaves the message null.
		/// </summary>
		internal SetupResultDetail(string actionName, SetupResultLevel level)
			: this(actionName, level, null)
		{
		}

		internal SetupResultDetail(string actionName, SetupResultLevel level, string message)
		{
			this.actionName = actionName;
			this.level = level;
			this.message = message;

		}

		public string ActionName
		{
			get { return actionName; }
			internal set { actionName = value; }
		}

		public SetupResultLevel Level
		{
			get { return level; }
			internal set { level = value; }
		}

		public string Message
		{
			get { return message; }
			internal set { message = value; }
		}
	}
}
