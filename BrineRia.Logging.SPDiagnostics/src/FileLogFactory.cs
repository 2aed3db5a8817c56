/*
 * Writes log lines from many named logs into one shared text stream per factory. NewLog opens the
 * stream on first use, resolving a configured path and falling back to an in-memory stream when no
 * name is given or the file cannot be opened. Each TextFileLog it returns holds a reference back
 * to the factory, so its formatted lines come back through Log. Writes are serialized by locking
 * on the stream itself, and ShutdownLogs flushes and closes it.
 */
using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Web;

namespace BrineRia.Common.Logging.SPDiagnostics
{
	/// <summary>
	/// Implementation of LogFactory that knows how to log into file
	/// </summary>
	[LogFactory( "splog" )]
	internal sealed class FileLogFactory : AbstractLogFactory
	{
		private const string LogFormatKeyPrivate = "BrineRia.Logging.SPLog.Format";
		private const string CfgFileName = "BrineRia.Logging.SPLog.Name";
		private const string CfgLevel = "BrineRia.Logging.SPLog.Level";
		private const string CfgOverwrite = "BrineRia.Logging.SPLog.Overwrite";
		/// <summary>
		/// ResolvePath expands this to the SharePoint diagnostics log folder plus brineria.log.
		/// </summary>
		private const string DefaultFileName = "%spdiagnostics%/brineria.log";

		/// <summary>
		/// Every TextFileLog from this factory shares this writer; it is volatile so the unlocked
		/// first null check in NewLog sees a fully published writer.
		/// </summary>
		private volatile StreamWriter writer;
		private readonly object writerLock = new object();

		public FileLogFactory()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FileLogFactory"/> class.
		/// </summary>
		/// <param name="logConfig">The log config.</param>
		public FileLogFactory(LoggingConfiguration logConfig) : base(logConfig)
		{
		}

		internal void Log(string msg)
		{
			// Locks on the writer rather than on writerLock, so lines from different logs are not
			// interleaved; this relies on NewLog having created the writer first.
			lock (writer)
			{
				writer.WriteLine(msg);
			}
		}

		/// <summary>
		/// Creates the new log.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns></returns>
		protected override ILog NewLog(string name)
		{
			#region lock pattern
			if (writer == null)
			{
				lock (writerLock)
				{
					// The second check under the lock stops two simultaneous first callers from
					// each opening the file.
					if (writer == null) // Double check locking 
					{
						writer = CreateWriterElevated();
					}
				}
			}
			#endregion

			// A null level lets TextFileLog fall back to its own switch configuration.
			string levelValue = GetConfigurationValue(CfgLevel);

			return new TextFileLog(this, name, levelValue, GetLogFormat( LogFormatKeyPrivate ));
		}

		/// <summary>
		/// Creates the writer elevated.
		/// </summary>
		/// <returns></returns>
		private StreamWriter CreateWriterElevated()
		{
			StreamWriter sw = null;
			// The delegate runs synchronously, so sw is set before the return below.
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				sw = CreateWriter();
			});
			return sw;
		}


		/// <summary>
		/// Creates the writer.
		/// </summary>
		/// <returns></returns>
		private StreamWriter CreateWriter()
		{
			StreamWriter sw;
			string logFileName = GetConfigurationValue(CfgFileName, DefaultFileName);
			// Overwrite defaults to false, so by default new lines are appended to an existing
			// file.
			bool append = !GetConfigurationValue(CfgOverwrite, false);

			if (logFileName == null)
			{
				LogLog(String.Format("FileLog: No file name {0} specified, logging into memory.", CfgFileName));
				sw = new StreamWriter(new MemoryStream());
			}
			else
			{
				// ResolvePath runs outside the try, so an unknown % prefix throws to the caller
				// instead of falling back to memory.
				logFileName = ResolvePath(logFileName);
				try
				{
					sw = new StreamWriter(logFileName, append);
				}
				catch (Exception)
				{
					LogLog(String.Format("FileLog: Failed to create file log {0} specified.", logFileName));
					sw = new StreamWriter(new MemoryStream());
				}
			}
			return sw;
		}

		/// <summary>
		/// Resolves the path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns></returns>
		private static string ResolvePath(string path)
		{
			string full = path;
			if (path == null) return null;

			// Under a web request "~/logs/a.log" is mapped against the web application; otherwise
			// Substring(2) drops "~/" and joins "logs/a.log" to the application base, while a bare
			// "~" gives ApplicationName.log there.
			if (path.StartsWith("~"))
			{
				//current directory if we are in web request
				HttpContext ctx = HttpContext.Current;
				if (ctx != null)
				{
					full = ctx.Server.MapPath(path);
				}
				else
				{
					AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
					//substitute with application directory or 
					if (path.Length > 2)
					{
						full = Path.Combine( setup.ApplicationBase, path.Substring(2) );
					}
					else
					{
						full = Path.Combine(setup.ApplicationBase, setup.ApplicationName + ".log");
					}
				}
			}
			else if (path.StartsWith("%"))
			{
				// For the default "%spdiagnostics%/brineria.log", endIndex is 14, folder is
				// "spdiagnostics", and Substring(16) skips the separator after the closing % to
				// leave "brineria.log"; "%%x" gives endIndex 1 and is rejected.
				int endIndex = path.IndexOf('%', 1);
				if (endIndex < 2) throw new ArgumentException("Invalid path syntax (missing %)", "path");
				// The folder is lowercased before matching, so "%TEMP%" and "%temp%" select the
				// same location.
				string folder = path.Substring(1, endIndex - 1);
				string location = null;

				//special value means within one of the special spcial folders
				switch (folder.ToLower())
				{
					case "temp":
						location = Path.GetTempPath();
						break;
					case "application":
						location = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
						break;
					case "programfiles":
						location = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
						break;
					case "commonprogramfiles":
						location = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
						break;
					case "appdata":
					case "applicationdata":
						location = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
						break;
					case "commonapplicationdata":
						location = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
						break;
					case "localappdata":
					case "localapplicationdata":
						location = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
						break;
					case "spsetup":
						location = SPUtility.GetGenericSetupPath(null);
						break;
					case "spdiagnostics":
						location = DiagnosticsUtility.LogLocation;
						break;
					default:
						throw new ArgumentException(String.Format("Invalid path syntax (%{0}% is unknown prefix) ", folder),
						                            "path");
				}


				// A path that ends at the closing % resolves to the folder itself.
				if (path.Length > endIndex + 1)
				{
					full = Path.Combine(location, path.Substring(endIndex + 2));
				}
				else
				{
					full = location;
				}
			}
			else if (!Path.IsPathRooted(full))
			{
				//make relative path full
				full = Path.GetFullPath(path);
			}
			// Rooted paths come back unchanged; other plain paths were made absolute against the
			// process current directory.
			return full;
		}

		/// <summary>
		/// Shutdowns all logs.
		/// </summary>
		protected override void ShutdownLogs()
		{
			if (writer != null)
			{
				// Flush runs before Close so that buffered lines reach the file.
				writer.Flush();
				writer.Close();
			}
			base.ShutdownLogs();
		}
	}
}
