using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Meetings;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.Common.Logging.SPDiagnostics
{
	/// <summary>
	/// Logs messages into a sharepoint list
	/// </summary>
	internal sealed class SharepointListLog : ILog
	{
		private const string SwitchName = "BrineRia.Logging.SPList";
		/// <summary>
		/// The web property is matched against this pattern: a level word (debug, info, warn or
		/// error, any case), then optionally ":", an optional "/" or "." captured as web, and "/"
		/// plus the rest captured as list. For example "warn:./Logs" gives level "warn", web "."
		/// and list "Logs". The pattern is not anchored, so the match may start anywhere in the
		/// value.
		/// </summary>
		private static readonly Regex PropertyRegex = new Regex(@"(?'level'(debug|info|warn|error))(:(?'web'[/.])?([/](?'list'.*))?)?", RegexOptions.IgnoreCase);
		private const string ListFieldCategory = "LogCategory";
		private const string ListFieldLevel = "LogLevel";
		private const string ListFieldDetails = "LogDetails";

		private readonly TraceSwitch m_switch;
		private readonly string m_name;
		private string m_webUrl;
		private string m_listName;
		private bool m_createList;
		private int m_rowLimit;
		private bool m_alwaysLog;
		private readonly string m_logFormat = String.Empty;

		// default constructor used by factory
		public SharepointListLog(string name, string logFormat )
		{
			m_name = name;
			// If this switch is Off or not configured, the shared "brineria.log" switch is used
			// instead. Its default value is "0", so it stays Off unless configured.
			m_switch = new TraceSwitch(SwitchName, SwitchName);
			if ( m_switch.Level == TraceLevel.Off )
			{
				m_switch = new TraceSwitch( "brineria.log", "brineria.log", "0" );
			}
			m_logFormat = logFormat;
		}

		internal string SiteUrl
		{
			get { return m_webUrl; }
			set { m_webUrl = value; }
		}

		internal string ListName
		{
			get { return m_listName; }
			set { m_listName = value; }
		}

		internal bool CreateList
		{
			get { return m_createList; }
			set { m_createList = value; }
		}

		internal int RowLimit
		{
			get { return m_rowLimit; }
			set { m_rowLimit = value; }
		}

		internal bool AlwaysLog
		{
			get { return m_alwaysLog; }
			set { m_alwaysLog = value; }
		}

		/// <summary>
		/// Gets whether this log is enabled for the debug level.
		/// </summary>
		public bool IsDebugEnabled
		{
			get { return false; }
		}
		
		
		/// <summary>
		/// Logs the given message with the Debug level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		public void Debug(object message)
		{
			if (!m_switch.TraceVerbose) return;
			Log( "DEBUG", message );
		}

		/// <summary>
		/// Logs the given message with the Debug level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t">The exception to log, including its stack trace.</param>
		public void Debug(object message, Exception t)
		{
			if (!m_switch.TraceVerbose) return;
			Log( "DEBUG", message, t );
		}

		/// <summary>
		/// Gets whether this log is enabled for the info level.
		/// </summary>
		public bool IsInfoEnabled
		{
			get { return m_switch.TraceInfo; }
		}

		/// <summary>
		/// Logs the given message with the Info level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		public void Info(object message)
		{
			if (!m_switch.TraceInfo) return;
			Log( "INFO", message );
		}

		/// <summary>
		/// Logs the given message with the Info level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t">The exception to log, including its stack trace.</param>
		public void Info(object message, Exception t)
		{
			if (!m_switch.TraceInfo) return;
			Log( "INFO", message, t );
		}

		/// <summary>
		/// Gets whether this log is enabled for the warn level.
		/// </summary>
		public bool IsWarnEnabled
		{
			get { return m_switch.TraceWarning; }
		}

		/// <summary>
		/// Logs the given message with the Warning level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		public void Warn(object message)
		{
			if (!m_switch.TraceWarning) return;
			Log( "WARN", message );
		}

		/// <summary>
		/// Logs the given message with the Warning level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t">The exception to log, including its stack trace.</param>
		public void Warn(object message, Exception t)
		{
			if (!m_switch.TraceWarning) return;
			Log( "WARN", message, t );
		}

		/// <summary>
		/// Gets whether this log is enabled for the error level.
		/// </summary>
		public bool IsErrorEnabled
		{
			get { return m_switch.TraceError; }
		}

		/// <summary>
		/// Logs the given message with the Error level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		public void Error(object message)
		{
			if (!m_switch.TraceError) return;
			Log( "ERROR", message );
		}

		/// <summary>
		/// Logs the given message with the Error level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t">The exception to log, including its stack trace.</param>
		public void Error(object message, Exception t)
		{
			if (!m_switch.TraceError) return;
			Log( "ERROR", message, t );
		}

		#region Helpers

		/// <summary>
		/// Logs the specified MSG.
		/// </summary>
		/// <param name="level">The level.</param>
		/// <param name="msg">The MSG.</param>
		/// <param name="e">The exception to log, including its stack trace.</param>
		void Log(string level, object msg, Exception e)
		{
			// Without a list name nothing is logged, and SharePoint is never touched.
			if ( string.IsNullOrEmpty( m_listName ) )
				return;

			#region Resolve/validate web url

			string webUrl = m_webUrl;
			// A null url or "SPContext.Web" means the web of the current request, and
			// "SPContext.Site" means the site collection root. Without a current context, as in a
			// timer job or console tool, the entry is dropped silently.
			if ( webUrl == null || webUrl.Equals( "SPContext.Web", StringComparison.InvariantCultureIgnoreCase ) )
			{
				SPContext context = SPContext.Current;
				if ( context == null )
					return;

				webUrl = context.Web.Url;
			}
			else if ( webUrl.Equals( "SPContext.Site", StringComparison.InvariantCultureIgnoreCase ) )
			{
				SPContext context = SPContext.Current;
				if ( context == null )
					return;

				webUrl = context.Site.Url;
			}

			// Any other value is used as an absolute url exactly as given.
			if ( string.IsNullOrEmpty( webUrl ))
				return;
			#endregion

			// The entry is written under the application pool account, so users without rights on
			// the log list still produce entries. Elevation applies only to objects opened inside
			// the delegate, so the site is reopened here by url.
			SPSecurity.RunWithElevatedPrivileges( delegate()
			{
				#region Open web
				SPSite site = null;
				SPWeb web = null;
				try
				{
					try
					{
						site = new SPSite( webUrl );
						web = site.OpenWeb();
					}
					catch ( Exception ex )
					{
						Trace.WriteLine( string.Format( "BrineRia.Logging.SPList: Failed to log into site {0}. {1}", webUrl, ex.Message ) );
						// This rethrow only reaches the outer catch below, which swallows it. No
						// failure in here ever reaches the caller.
						throw;
					}

					// Logging is opt in per web: without the "brineria.logging" property nothing
					// is written unless AlwaysLog is set.
					string property = web.Properties["brineria.logging"];
					if ( !AlwaysLog && property == null )
						return;

					#region Check level for filtering
					// An empty property value passes. A non-empty one must match PropertyRegex or
					// the entry is dropped.
					if ( !string.IsNullOrEmpty( property ) )
					{
						Match match = PropertyRegex.Match( property );
						if ( !match.Success )
							return;

						string logLevel = match.Groups["level"].Value;
					}

					#endregion

					// Needed because the item may be added while handling a GET request, which
					// carries no form digest.
					web.AllowUnsafeUpdates = true;

					SPListCollection lists = web.Lists;
					SPList list = null;
					try
					{
						// A name starting with "{" is read as the list id. Any failure to find the
						// list, including a malformed id, leads to creation when CreateList is set
						// and otherwise to no entry.
						if ( m_listName.StartsWith( "{" ) )
						{
							list = lists[new Guid( m_listName )];
						}
						else
						{
							list = lists[m_listName];
						}
					}
					catch ( Exception )
					{
						if ( CreateList )
						{
							list = CreateNewList( web, m_listName );
						}
					}
					if ( list != null )
					{
						LogToList( list, level, msg, e );
					}
				}
				catch ( Exception )
				{
				}
				finally
				{
					// Both objects were opened here, so they are disposed here, web before site.
					if ( web != null )
						web.Dispose();

					if ( site != null )
						site.Dispose();
				}
				#endregion
			} );
		}

		/// <summary>
		/// Creates a generic list kept off the quick launch, with a LogLevel choice field, a
		/// LogCategory text field and a note field with internal name LogDetails. Its default view
		/// shows the newest entries first. On any failure the message goes to Trace, and whatever
		/// list exists by then, or null, is returned.
		/// </summary>
		SPList CreateNewList( SPWeb web, string name )
		{
			SPList result = null;

			try
			{
				Guid listId = web.Lists.Add( name, "BrineRia Logging List", SPListTemplateType.GenericList );
				result = web.Lists[listId];

				result.OnQuickLaunch = false;
				result.MultipleDataList = false;
				result.EnableAttachments = false;
				SPMeeting.IsMeetingWorkspaceWeb( web );
				result.Update();

				result.Fields.AddFieldAsXml(
					@"<Field Type=""Choice"" DisplayName=""LogLevel"" Required=""FALSE"" Format=""Dropdown"" FillInChoice=""FALSE"" StaticName=""LogLevel"" Name=""LogLevel""><Default>DEBUG</Default><CHOICES><CHOICE>DEBUG</CHOICE><CHOICE>INFO</CHOICE><CHOICE>WARN</CHOICE><CHOICE>ERROR</CHOICE></CHOICES></Field>",
					true, SPAddFieldOptions.AddToDefaultContentType );
				result.Fields.AddFieldAsXml(
					@"<Field Type=""Text"" DisplayName=""LogCategory"" Required=""FALSE"" MaxLength=""255""  StaticName=""LogCategory"" Name=""LogCategory"" />",
					true, SPAddFieldOptions.AddToDefaultContentType );
				// AddFieldInternalNameHint keeps the internal name "LogDetails" that LogToList
				// looks up, while users see "Details". Unlike the first two fields, this one is
				// not added to the default view.
				result.Fields.AddFieldAsXml(
					@"<Field Type=""Note"" DisplayName=""Details"" Required=""FALSE""  NumLines=""10"" RichText=""FALSE"" StaticName=""LogDetails"" Name=""LogDetails"" />",
					false, SPAddFieldOptions.AddToDefaultContentType | SPAddFieldOptions.AddFieldInternalNameHint );

				SPView view = result.DefaultView;
				view.ViewFields.Add( result.Fields[SPBuiltInFieldId.Created] );
				view.Query = @"<OrderBy><FieldRef Name=""Created"" Ascending=""FALSE"" /></OrderBy>";
				view.Update();
				
				// No role assignments are copied from the web. Only the owner group added below
				// gets Administrator rights, and without an owner group the list keeps no
				// assignments.
				result.BreakRoleInheritance(false);
				
				SPGroup ownerGroup = web.AssociatedOwnerGroup;
				if (ownerGroup != null)
				{ 
					SPRoleAssignment roleAssignment = new SPRoleAssignment(ownerGroup);
					roleAssignment.RoleDefinitionBindings.Add(web.RoleDefinitions.GetByType(SPRoleType.Administrator));
					roleAssignment.Update();

					result.RoleAssignments.Add(roleAssignment);
				}
			}
			catch ( Exception ex )
			{
				Trace.WriteLine( string.Format( "BrineRia.Logging.SPList: Failed to create log list in web {0}. {1}", web.Url, ex.Message ) );
			}

			
			return result;
		}

		/// <summary>
		/// Only a writable Title field is required. Level, category and details are looked up by
		/// internal name, and each missing one is simply left out of the item.
		/// </summary>
		void LogToList( SPList list, string level, object msg, Exception e )
		{
			#region fields
			SPField titleField = null;
			try
			{
				titleField = list.Fields[SPBuiltInFieldId.Title];
			}
			catch
			{
			}
			if ( titleField == null || titleField.ReadOnlyField )
				return;

			SPField levelField = null;
			try
			{
				levelField = list.Fields.GetFieldByInternalName( ListFieldLevel );
			}
			catch
			{
			}
			SPField categoryField = null;
			try
			{
				categoryField = list.Fields.GetFieldByInternalName( ListFieldCategory );
			}
			catch
			{
			}
			bool detailsPresent = false;
			SPField detailsField = null;
			try
			{
				detailsField = list.Fields.GetFieldByInternalName( ListFieldDetails );
				detailsPresent = detailsField != null;
			}
			catch
			{
			}
			#endregion

			try
			{
				SPListItem item = list.Items.Add();
				// Format placeholders: {0} time, {1} logger name, {2} level, {3} message, {4}
				// exception text or null. For example "{2} {1}: {3}" gives "WARN Import: Disk
				// low".
				string msgFormatted = string.Format( m_logFormat, DateTime.Now, m_name, level, msg, e != null ? e.ToString() : null );

				// With a details field, the title holds only the raw message (the formatted text
				// when msg is null) and details holds the formatted text. Without one, the title
				// holds the formatted text.
				if ( detailsPresent )
				{
					item[titleField.Id] = StripFieldString( titleField, msg != null ? msg.ToString() : msgFormatted );
					item[detailsField.Id] = msgFormatted;
				}
				else
				{
					item[titleField.Id] = StripFieldString( titleField, msgFormatted );
				}
				if ( categoryField != null && !categoryField.ReadOnlyField )
				{
					item[categoryField.Id] = m_name;
				}
				if ( levelField != null && !levelField.ReadOnlyField )
				{
					item[levelField.Id] = level;
				}
				
				item.Update();
			}
			catch ( Exception )
			{
			}
		}

		void Log( string level, object msg )
		{
			Log( level, msg, null );
		}

		/// <summary>
		/// Only Text fields are cut, to their MaxLength; for example a 300 character title with
		/// MaxLength 255 keeps its first 255. Values for other field types pass through unchanged.
		/// </summary>
		static string StripFieldString( SPField field, string value )
		{
			if (field.Type == SPFieldType.Text)
			{
				int len = ((SPFieldText)field).MaxLength;
				if ( value.Length > len )
					value = value.Substring( 0, len);
			}
			return value;
		}

		#endregion
	}
}
