using System;
using System.Collections.Generic;
using System.IO;
using BrineRia.SharePointExtensions.Provisioning.Actions;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Parameters;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Resources;

namespace BrineRia.SharePointExtensions.Provisioning
{
	/// <summary>
	/// Defines header information of a SetupDefinition.
	/// </summary>
	public sealed class SetupDefinitionInfo
	{
		/// <summary>
		/// Carries only the header fields; SetupDefinition holds the actions and parameters.
		/// </summary>
		private string name;
		private string version;
		private string requires;
		private DateTime date;
		private string url;

		/// <summary>
		/// Reads the specified path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns></returns>
		public static SetupDefinitionInfo Read(string path)
		{
			return RuleLoader.ReadInfo(path, null);
		}
		
		/// <summary>
		/// Gets or sets the name of the definition.
		/// </summary>
		/// <value>The name.</value>
		public string Name
		{
			get { return name; }
			set { name = value; }
		}
		/// <summary>
		/// Gets or sets the version of the definition.
		/// </summary>
		/// <value>The version.</value>
		public string Version
		{
			get { return version; }
			set { version = value; }
		}
		/// <summary>
		/// Gets or sets the date of this definition.
		/// </summary>
		/// <value>The date.</value>
		public DateTime Date
		{
			get { return date; }
			set { date = value; }
		}
		/// <summary>
		/// Gets or sets the URL the definition is located in.
		/// </summary>
		/// <value>The URL.</value>
		public string Url
		{
			get { return url; }
			set { url = value; }
		}

		/// <summary>
		/// Gets or sets the requires definition.
		/// </summary>
		/// <value>The requires.</value>
		public string Requires
		{
			get { return requires; }
			set { requires = value; }
		}

		public string Title { get; set; }

		public string Description { get; set; }

		public string Category { get; set; }

		public string PictureUrl { get; set; }

		public string MoreUrl { get; set; }
	}

	/// <summary>
	/// Holds all information to evaluate a SetupDefinition.
	/// </summary>
	public sealed class SetupDefinition
	{
		/// <summary>
		/// Starts as an empty MultipleSetupAction and has no setter, so Actions is non-null for
		/// objects built here. IsEmpty still checks for null.
		/// </summary>
		private CompositeSetupAction actions = new MultipleSetupAction();
		private string name;
		private string version;
		private string requires;
		private DateTime date;
		private string url;
		private SetupParameterCollection parameters = new SetupParameterCollection();
		private ICondition prerequisites;
		private string hash;
		/// <summary>
		/// Null means not specified. Execute treats it as true.
		/// </summary>
		private bool? storeData = null;
		private string parameterUserInterface;

		/// <summary>
		/// Reads the specified path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns></returns>
		public static SetupDefinition Read(string path)
		{
			return RuleLoader.ReadDefinition(path, null);
		}

		/// <summary>
		/// Reads the specified path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <param name="options">The options.</param>
		/// <returns></returns>
		public static SetupDefinition Read(string path, SetupEnvironment options)
		{
			return RuleLoader.ReadDefinition(path, options);
		}


		/// <summary>
		/// Reads the specified stream.
		/// </summary>
		/// <param name="stream">The stream.</param>
		/// <returns></returns>
		public static SetupDefinition Read(Stream stream)
		{
			return RuleLoader.ReadDefinition(stream, null);
		}

		/// <summary>
		/// Reads the specified stream.
		/// </summary>
		/// <param name="stream">The stream.</param>
		/// <param name="options">The options.</param>
		/// <returns></returns>
		public static SetupDefinition Read(Stream stream, SetupEnvironment options)
		{
			return RuleLoader.ReadDefinition(stream, options);
		}

		/// <summary>
		/// Gets or sets the name of the definition.
		/// </summary>
		/// <value>The name.</value>
		public string Name
		{
			get { return name; }
			set { name = value; }
		}
		/// <summary>
		/// Gets or sets the version of the definition.
		/// </summary>
		/// <value>The version.</value>
		public string Version
		{
			get { return version; }
			set { version = value; }
		}
		/// <summary>
		/// Gets or sets the date of this definition.
		/// </summary>
		/// <value>The date.</value>
		public DateTime Date
		{
			get { return date; }
			set { date = value; }
		}
		/// <summary>
		/// Gets or sets the URL the definition is located in.
		/// </summary>
		/// <value>The URL.</value>
		public string Url
		{
			get { return url; }
			set { url = value; }
		}

		/// <summary>
		/// Gets a flag indicating whether this definition has actions defined.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is empty; otherwise, <c>false</c>.
		/// </value>
		public bool IsEmpty
		{
			get
			{
				return actions == null || actions.IsEmpty;
			}
		}

		/// <summary>
		/// Gets or sets the name of required prerequisit definition.
		/// (if a RequiresConditions is found this property is ignored)
		/// </summary>
		/// <value>The requires.</value>
		public string Requires
		{
			get { return requires; }
			set { requires = value; }
		}

		/// <summary>
		/// Gets whether this definition should store its execution data.
		/// </summary>
		/// <value>
		///   <c>true</c>, <c>false</c> or <c>null</c>.
		/// </value>
		public bool? StoreExecutionData
		{
			get { return storeData; }
			set { storeData = value; }
		}

		/// <summary>
		/// Checked before any action runs. Null means there are no prerequisites.
		/// </summary>
		public ICondition Prerequisites
		{
			get { return prerequisites; }
			internal set { prerequisites = value; }
		}

		/// <summary>
		/// Gets or sets the hash of the source of this definition (if applicable).
		/// </summary>
		/// <value>
		/// The hash.
		/// </value>
		internal string Hash
		{
			get { return hash; }
			set { hash = value; }
		}

		/// <summary>
		/// Gets the parameters.
		/// </summary>
		/// <value>The parameters.</value>
		public SetupParameterCollection Parameters 
		{
			get { return parameters; }
		}


		public string ParameterUserInterface 
		{
			get { return parameterUserInterface; }
			set { parameterUserInterface = value; }
		}	
		/// <summary>
		/// Gets the defined setup actions.
		/// </summary>
		/// <value>The defined actions.</value>
		public CompositeSetupAction Actions
		{
			get { return actions; }
		}

		public ResourceManager Resources { get; internal set; }

		/// <summary>
		/// Serializes this instance to a text representation.
		/// </summary>
		/// <returns></returns>
		public string ToText()
		{
			return RuleFormatter.ToText(this);
		}


		#region Functions

		/// <summary>
		/// Checks the prerequisites.
		/// </summary>
		/// <param name="ctx">The CTX.</param>
		/// <returns></returns>
		internal bool CheckPrerequisites(SetupContext ctx)
		{
			string message;
			// Discards the message text and keeps only the pass/fail result.
			return CheckPrerequisites(ctx, out message);
		}

		/// <summary>
		/// Checks the prerequisites.
		/// </summary>
		/// <param name="ctx">The CTX.</param>
		/// <param name="message">The message.</param>
		/// <returns></returns>
		private bool CheckPrerequisites(SetupContext ctx, out string message)
		{
			message = null;
			
			// Without prerequisites the check always passes.
			if (Prerequisites == null)
				return true;

			// Stays false if the check throws, so an exception counts as unmet prerequisites with
			// a null message. The exception is logged, not rethrown.
			bool rslt = false;
			try
			{
				rslt = ConditionUtility.Check(Prerequisites, ctx, true);
				if (!rslt)
				{
					message = ConditionUtility.GetMessage(Prerequisites, ctx);
					ctx.Log.Warn(string.Format("Prerequisites for {0} missing: {1}", this.Name, message));
				}
			}
			catch (Exception ex)
			{ 
				ctx.Log.Error(string.Format("Prerequisites for {0} could not be checked.", this.Name), ex);
			}

			return rslt;
		}

		/// <summary>
		/// Checks the whether the actions should be executed.
		/// </summary>
		/// <param name="ctx">The CTX.</param>
		/// <returns></returns>
		internal SetupActionResult Check(SetupContext ctx)
		{
			return Actions.Check(ctx);
		}

		
		/// <summary>
		/// Executes with the given context
		/// </summary>
		/// <param name="ctx">The current context.</param>
		/// <returns></returns>
		internal SetupActionResult Execute(SetupContext ctx)
		{
			// An unset StoreExecutionData stores the version.
			return Execute(ctx, StoreExecutionData.GetValueOrDefault(true));
		}

		/// <summary>
		/// Executes with the given context.
		/// </summary>
		/// <param name="ctx">The context.</param>
		/// <param name="storeVersion">if set to <c>true</c> [store version].</param>
		/// <returns></returns>
		internal SetupActionResult Execute(SetupContext ctx, bool storeVersion)
		{
			// Wall-clock start time for the duration logged on success.
			DateTime dtStart = DateTime.Now;

			ctx.Log.Info(string.Format("Start provisioning {0} ({1}) [engine:{2}] ...", Name, Version, AppUtils.GetVersion(typeof(SetupDefinition))));

			SetupActionResult rslt;
			try
			{
				// add current version to context
				SetupVersioning.AddCurrentVersionToContext(ctx, this);

				// check preconditions
				string message;
				// A prerequisite failure returns an error result instead of throwing and records a
				// Fatal PREREQUISITES detail. No actions run and no version is stored.
				if (!CheckPrerequisites(ctx, out message))
				{
					ctx.Result.AddDetail("PREREQUISITES", SetupResultLevel.Fatal, message);
					return SetupActionResult.CreateError(message);
				}

				//execute all setup-actions
				using (new SPSecurity.SuppressAccessDeniedRedirectInScope())
        {
          // The enclosing SuppressAccessDeniedRedirectInScope keeps SharePoint from redirecting to
          // its access-denied page while actions run, so access errors reach this code as
          // exceptions.
          rslt = Actions.Setup(ctx);
        }

				// The version is stored whenever Actions.Setup returns normally, whatever result
				// level it reports. A thrown exception skips it.
				if (storeVersion)
					SetupVersioning.SetCurrentVersion(ctx, this);

				TimeSpan ts = DateTime.Now - dtStart;
				// Example: a run of 12.34 seconds is logged as "12.3sec".
				ctx.Log.Info(string.Format("Finished provisioning {0} ({1:0.0}sec)", Name, ts.TotalSeconds));
			}
			catch (Exception ex)
			{
				// Logged with the exception, then rethrown with a bare throw so the caller keeps
				// the original stack trace.
				ctx.Log.Error(string.Format("Failed provisioning {0}. {1}", Name, ex.Message), ex);
				throw;
			}



			return rslt;
		}

		/// <summary>
		/// Gets the definition parameters.
		/// </summary>
		/// <param name="ctx">The current setup context.</param>
		/// <returns></returns>
		internal SetupConfiguration GetConfiguration(SetupContext ctx)
		{
			return Parameters.Evaluate(ctx);
		}

		/// <summary>
		/// Gets the default URL.
		/// </summary>
		/// <returns></returns>
		internal string GetDefaultUrl()
		{
			// Without options, no log is passed to the evaluation context.
			return GetDefaultUrl(null);
		}

		/// <summary>
		/// Gets the default URL.
		/// </summary>
		/// <param name="opts">The options.</param>
		/// <returns></returns>
		internal string GetDefaultUrl(SetupOptions opts)
		{
			// Log is null when no options are given.
			var log = opts == null ? null : opts.Log;

			ISetupParameter urlParameter;
			// A parameter typed Url is preferred and a parameter keyed "URL" is the fallback. With
			// neither, there is no default URL.
			if (!Parameters.TryGetByType(SetupConfigurationType.Url, out urlParameter))
			{
				// use fallback
				if (!Parameters.TryGetByKey("URL", out urlParameter))
					return null;
			}

			// create empty context, just to be able to evaluate
			SharePointContext spctx = SharePointContext.CreateEmptyContext();
			SetupContext ctx = new SetupContext(this, spctx, log);

			// A null default yields null rather than an empty string.
			object defVal = urlParameter.GetDefaultValue(ctx);
			if (defVal == null)
				return null;

			return defVal.ToString();
		}

		#endregion
	}
}
