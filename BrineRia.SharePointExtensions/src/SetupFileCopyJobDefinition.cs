using System;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions
{
	/// <summary>
	/// One-time timer job that copies (or removes) the setup files of a feature
	/// on each server of the farm, as <see cref="SetupFileCopy"/> does locally.
	/// </summary>
	public sealed class SetupFileCopyJobDefinition : SPJobDefinition
	{
		private static readonly ILog s_log = LogFactory.GetLogger(typeof(SetupFileCopyJobDefinition));

		const string JobNamePrefix = "BrineRia.SetupFileCopy.";

		/// <summary>
		/// Persisted fields are stored with the job and read back in Execute on each server.
		/// </summary>
		[Persisted]
		private Guid m_featureId;

		[Persisted]
		private bool m_remove;

		[Persisted]
		private bool m_update;

		/// <summary>
		/// The parameterless constructor is needed when the persisted job is loaded back.
		/// </summary>
		public SetupFileCopyJobDefinition()
		{
		}

		/// <summary>
		/// SPJobLockType.None takes no lock, so each server where the job is provisioned runs it.
		/// </summary>
		private SetupFileCopyJobDefinition(string name, SPWebApplication webApp)
			: base(name, webApp, null, SPJobLockType.None)
		{
		}

		private SetupFileCopyJobDefinition(string name, SPService service)
			: base(name, service, null, SPJobLockType.None)
		{
		}

		/// <summary>
		/// Schedules the file copy of the feature to run once on the farm's servers
		/// (on those of <paramref name="webApp"/> if given).
		/// </summary>
		/// <param name="featureDef">The feature with the copy definition.</param>
		/// <param name="webApp">The web application, or null.</param>
		/// <param name="remove">true to remove the files instead of copying them.</param>
		/// <param name="update">true to overwrite existing files.</param>
		public static void ExecuteOnce(SPFeatureDefinition featureDef, SPWebApplication webApp, bool remove, bool update)
		{
			string name = JobNamePrefix + featureDef.Id;

			// Without a web application the job is attached to the content service.
			SPJobDefinitionCollection jobs = webApp != null ? webApp.JobDefinitions : SPWebService.ContentService.JobDefinitions;
			// The name holds only the feature id, so a new request deletes any pending job for the
			// same feature instead of adding a second one.
			SPJobDefinition existing = jobs.GetValue<SetupFileCopyJobDefinition>(name);
			if (existing != null)
			{
				existing.Delete();
			}

			SetupFileCopyJobDefinition job = webApp != null
				? new SetupFileCopyJobDefinition(name, webApp)
				: new SetupFileCopyJobDefinition(name, SPWebService.ContentService);
			job.Title = String.Format("File copy of feature {0}", featureDef.DisplayName);
			job.m_featureId = featureDef.Id;
			job.m_remove = remove;
			job.m_update = update;
			// A one-time schedule at the current time runs as soon as the timer service picks the
			// job up.
			job.Schedule = new SPOneTimeSchedule(DateTime.Now);
			job.Update();

			if (s_log.IsInfoEnabled)
			{
				s_log.Info(String.Format("Scheduled job {0} for file copy of feature {1} (remove={2}, update={3}).", name, featureDef.DisplayName, remove, update));
			}
		}

		public override void Execute(Guid targetInstanceId)
		{
			// The feature may have been removed from the farm between scheduling and running.
			SPFeatureDefinition featureDef = SPFarm.Local.FeatureDefinitions[m_featureId];
			if (featureDef == null)
			{
				if (s_log.IsWarnEnabled)
				{
					s_log.Warn(String.Format("Feature {0} of file copy job {1} is not installed.", m_featureId, Name));
				}
				return;
			}

			SetupFileCopy fileCopy = new SetupFileCopy(featureDef);
			// Removal runs without the existence check that copying requires.
			if (m_remove)
			{
				fileCopy.RemoveFiles(WebApplication);
				if (s_log.IsInfoEnabled)
				{
					s_log.Info(String.Format("Success removed files {0}.", featureDef.DisplayName));
				}
				return;
			}

			if (!fileCopy.Exists)
			{
				if (s_log.IsWarnEnabled)
				{
					s_log.Warn(String.Format("Could not find copy definition in path {0}", fileCopy.XmlPath));
				}
				return;
			}

			if (m_update)
			{
				fileCopy.Overwrite = true;
			}
			fileCopy.CopyFiles(WebApplication);
			if (s_log.IsInfoEnabled)
			{
				s_log.Info(String.Format("Success copied files {0}.", featureDef.DisplayName));
			}
		}
	}
}
