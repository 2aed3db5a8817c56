using System;
using System.Globalization;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions
{
	/// <summary>
	/// Static helpers only; the private constructor blocks instances.
	/// </summary>
	public sealed class JobUtility
	{
		private static readonly ILog s_log = LogFactory.GetLogger(typeof(JobUtility));

		/// <summary>
		/// Prevents a default instance of the <see cref="JobUtility"/> class from being created.
		/// </summary>
		private JobUtility()
		{
		}

		/// <summary>
		/// Determines whether the specified job is running.
		/// </summary>
		/// <param name="farm">The farm.</param>
		/// <param name="jobTitle">The job title.</param>
		/// <returns>
		/// 	<c>true</c> if the specified job is running; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsJobRunning(SPFarm farm, string jobTitle)
		{
			Assert.NotNull(farm, "Farm must not be empty");
			Assert.NotEmpty(jobTitle, "Job Title must not be empty");

			foreach (SPService service in farm.Services)
			{
				foreach (SPRunningJob runningJob in service.RunningJobs)
				{
					// A job counts as running if its title matches exactly or its definition name
					// matches ignoring case; the first match in any service wins.
					if (String.Compare(runningJob.JobDefinitionTitle, jobTitle, StringComparison.Ordinal) == 0)
					{
						return true;
					}
					if (String.Compare(runningJob.JobDefinition.Name, jobTitle, StringComparison.OrdinalIgnoreCase) == 0)
					{
						return true;
					}
				}
			}

			return false;
		}

		private static bool IsJobRunning(SPService service, string jobTitle)
		{
			foreach (SPRunningJob runningJob in service.RunningJobs)
			{
				if (String.Compare(runningJob.JobDefinitionTitle, jobTitle, StringComparison.Ordinal) == 0)
				{
					return true;
				}
				if (String.Compare(runningJob.JobDefinition.Name, jobTitle, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Matching by definition id avoids the title/name casing rules of the string overloads.
		/// </summary>
		private static bool IsJobRunning(SPService service, Guid jobId)
		{
			foreach (SPRunningJob runningJob in service.RunningJobs)
			{
				if (runningJob.JobDefinitionId == jobId)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Determines whether this instance [is wait for onetime job required].
		/// </summary>
		/// <param name="farm">The farm.</param>
		/// <returns>
		/// 	<c>true</c> if this instance [is wait for onetime job required]; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsWaitForOnetimeJobRequired(SPFarm farm)
		{
			/// there's only one server farm in the current installation (2007): 
			/// a current SharePoint bug may cause the job to NOT execute in that case (!). 			
			int timerInstances = farm.TimerService.Instances.Count;
			// True only when the farm has more than one timer service instance; with exactly one,
			// callers are told not to wait.
			return (timerInstances > 1);
		}

		public static bool IsWaitForOnetimeJobRequired(SPService service)
		{
			/// there's only one server farm in the current installation (2007): 
			/// a current SharePoint bug may cause the job to NOT execute in that case (!). 			
			int timerInstances = service.Farm.TimerService.Instances.Count;
			return (timerInstances > 1);
		}

		public static void WaitForOnetimeJobToFinish(SPFarm farm, string jobTitle, byte maximumWaitTime)
		{
			if (farm == null)
			{
				throw new ArgumentNullException("farm");
			}
			if (String.IsNullOrEmpty(jobTitle))
			{
				throw new ArgumentException("The job title must be specified.", "jobTitle");
			}

			// Counts sleep time only; time spent scanning services is not added.
			float totalTime = 0;

			// Runs at least once, so even a zero limit gets one check and one half-second sleep.
			do
			{
				bool jobDefined = IsJobDefined(farm, jobTitle);

				if (!jobDefined)
				{
					if (s_log.IsInfoEnabled)
					{
						s_log.Info(String.Format(CultureInfo.InvariantCulture, "The timer job ({0}) is not defined. It may have been removed because the job completed.", jobTitle));
					}
					break;
				}

				// The running state is only logged; the loop ends only when the definition
				// disappears or the time limit is reached.
				bool jobRunning = IsJobRunning(farm, jobTitle);

				if (s_log.IsDebugEnabled)
				{
					s_log.Debug(String.Format(CultureInfo.InvariantCulture,
						"The timer job ({0}) is currently {1}. Waiting for the job to finish...",
						jobTitle,
						jobRunning ? "running" : "idle"));
				}

				// sleep half a second then check
				System.Threading.Thread.Sleep(500);
				// 0.5 is exact in a float, so the comparison with the limit is exact. For example,
				// a limit of 3 gives six sleeps and a total of 3.0; the byte limit caps the wait
				// near 255 seconds.
				totalTime += 0.5f;
			} while (totalTime < maximumWaitTime);

			// For a positive limit, breaking on a missing definition leaves the total below the
			// limit, which selects the info message instead of the warning.
			if (totalTime >= maximumWaitTime)
			{
				if (s_log.IsWarnEnabled)
				{
					s_log.Warn(String.Format(CultureInfo.InvariantCulture,
						"Waited the maximum amount of time ({0} {1}) for the one-time job ({2}) to finish.",
						maximumWaitTime, maximumWaitTime == 1 ? "second" : "seconds",
						jobTitle));
				}
			}
			else if (s_log.IsInfoEnabled)
			{
				s_log.Info(String.Format(CultureInfo.InvariantCulture,
					"Waited {0} {1} for the one-time job ({2}) to finish.",
					totalTime, totalTime == 1 ? "second" : "seconds",
					jobTitle));
			}
		}

		public static void WaitForOnetimeJobToFinish(SPService service, string jobTitle, byte maximumWaitTime)
		{
			if (service == null)
			{
				throw new ArgumentNullException("service");
			}
			if (String.IsNullOrEmpty(jobTitle))
			{
				throw new ArgumentException("The job title must be specified.", "jobTitle");
			}

			float totalTime = 0;

			do
			{
				// The id is looked up again on each pass, so removing the definition ends the
				// wait; Guid.Empty means no definition was found.
				Guid jobId = GetJobDefinitionId(service, jobTitle);

				if (jobId == Guid.Empty)
				{
					if (s_log.IsInfoEnabled)
					{
						s_log.Info(String.Format(CultureInfo.InvariantCulture, "The timer job ({0}) is not defined. It may have been removed because the job completed.", jobTitle));
					}
					break;
				}

				bool jobRunning = IsJobRunning(service, jobId);

				if (s_log.IsDebugEnabled)
				{
					s_log.Debug(String.Format(CultureInfo.InvariantCulture,
						"The timer job ({0}) is currently {1}. Waiting for the job to finish...",
						jobTitle,
						jobRunning ? "running" : "idle"));
				}

				// sleep half a second then check
				System.Threading.Thread.Sleep(500);
				totalTime += 0.5f;
			} while (totalTime < maximumWaitTime);

			if (totalTime >= maximumWaitTime)
			{
				if (s_log.IsWarnEnabled)
				{
					s_log.Warn(String.Format(CultureInfo.InvariantCulture,
						"Waited the maximum amount of time ({0} {1}) for the one-time job ({2}) to finish.",
						maximumWaitTime, maximumWaitTime == 1 ? "second" : "seconds",
						jobTitle));
				}
			}
			else if (s_log.IsInfoEnabled)
			{
				s_log.Info(String.Format(CultureInfo.InvariantCulture,
					"Waited {0} {1} for the one-time job ({2}) to finish.",
					totalTime, totalTime == 1 ? "second" : "seconds",
					jobTitle));
			}
		}

		/// <summary>
		/// Determines whether a job with the specified title is defined.
		/// </summary>
		/// <param name="farm">The farm.</param>
		/// <param name="jobTitle">The job title.</param>
		/// <returns>
		/// 	<c>true</c> if the specified job title is defined; otherwise, <c>false</c>.
		/// </returns>
		private static bool IsJobDefined(SPFarm farm, string jobTitle)
		{
			Assert.NotNull(farm, "Farm must not be empty");
			Assert.NotEmpty(jobTitle, "Job Title must not be empty");

			foreach (SPService service in farm.Services)
			{
				foreach (SPJobDefinition jobDefinition in service.JobDefinitions)
				{
					// The name matches case-sensitively and the title ignores case, which is the
					// reverse of the rules used for running jobs.
					if (String.Compare(jobDefinition.Name, jobTitle, StringComparison.Ordinal) == 0)
					{
						return true;
					}
					if (String.Compare(jobDefinition.Title, jobTitle, StringComparison.OrdinalIgnoreCase) == 0)
					{
						return true;
					}
				}
			}

			return false;
		}

		private static bool IsJobDefined(SPService service, string jobTitle)
		{
			Assert.NotNull(service, "Farm must not be empty");
			Assert.NotEmpty(jobTitle, "Job Title must not be empty");

			foreach (SPJobDefinition jobDefinition in service.JobDefinitions)
			{
				if (String.Compare(jobDefinition.Name, jobTitle, StringComparison.Ordinal) == 0)
				{
					return true;
				}
				if (String.Compare(jobDefinition.Title, jobTitle, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Gets the job definition ID for the job with the specified title.
		/// </summary>
		/// <param name="farm">The farm.</param>
		/// <param name="jobTitle">The job title.</param>
		/// <returns></returns>
		private static Guid GetJobDefinitionId(SPFarm farm, string jobTitle)
		{
			Assert.NotNull(farm, "Farm must not be empty");
			Assert.NotEmpty(jobTitle, "Job Title must not be empty");

			foreach (SPService service in farm.Services)
			{
				foreach (SPJobDefinition jobDefinition in service.JobDefinitions)
				{
					if (String.Compare(jobDefinition.Name, jobTitle, StringComparison.Ordinal) == 0)
					{
						return jobDefinition.Id;
					}
					if (String.Compare(jobDefinition.Title, jobTitle, StringComparison.OrdinalIgnoreCase) == 0)
					{
						return jobDefinition.Id;
					}
				}
			}

			// Guid.Empty is the not-found result that callers test for.
			return Guid.Empty;
		}

		private static Guid GetJobDefinitionId(SPService service, string jobTitle)
		{
			Assert.NotNull(service, "Farm must not be empty");
			Assert.NotEmpty(jobTitle, "Job Title must not be empty");

			foreach (SPJobDefinition jobDefinition in service.JobDefinitions)
			{
				if (String.Compare(jobDefinition.Name, jobTitle, StringComparison.Ordinal) == 0)
				{
					return jobDefinition.Id;
				}
				if (String.Compare(jobDefinition.Title, jobTitle, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return jobDefinition.Id;
				}
			}

			return Guid.Empty;
		}
	}
}
