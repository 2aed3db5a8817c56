/*
 * A SharePoint work-item timer job that handles setup work items of one work item type, fetching
 * up to 100 per batch. Each item is passed to a SetupJobProcessor and its outcome is logged. The
 * item is then deleted from the collection, whether the run succeeded or failed. An exception
 * anywhere stops the batch and returns false, and the job asks the base class to delete work items
 * when an exception occurs.
 */
using System;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Jobs
{

	/// <summary>
	/// Definition of Scheduled job used to provisioning setup.
	/// </summary>
	public sealed class SetupJobDefinition : SPWorkItemJobDefinition
	{

		#region Private members

		private static readonly ILog s_log;

		#endregion

		#region Public Properties

		public override bool AutoDeleteWorkItemWhenException
		{
			get { return true; }
		}

		public override int BatchFetchLimit
		{
			get { return 100; }
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Runs once before any instance, so every constructor and ProcessWorkItems can rely on the
		/// logger and log configuration.
		/// </summary>
		static SetupJobDefinition()
		{
			s_log = LogFactory.GetLogger(typeof(SetupJobDefinition));
			LogConfiguration.Init();
		}

		public SetupJobDefinition()
		{
			if (s_log.IsDebugEnabled)
			{
				s_log.Debug("Instanciate JobDefinition");
			}

		}

		public SetupJobDefinition(string name, SPWebApplication webApp)
			: base(name, webApp)
		{
			if (s_log.IsDebugEnabled)
			{
				s_log.Debug(string.Format("Create WorkItem JobDefinition {0}.", name));
			}
		}

		#endregion

		#region SPWorkItemJobDefinition Implemenation

		/// <summary>
		/// Ties this job to work items queued with the same type GUID from SetupJobConstants.
		/// </summary>
		public override Guid WorkItemType()
		{
			return (SetupJobConstants.JobWorkItemTypeId);
		}

		/// <summary>
		/// Returns true when all items were handled, including an empty batch, and false when an
		/// exception escaped.
		/// </summary>
		protected override bool  ProcessWorkItems(SPContentDatabase contentDatabase, SPWorkItemCollection workItems, SPJobState jobState)
		{

			if(s_log.IsDebugEnabled)
			{
	s_log.Debug(string.Format("Executing {1} Workitems  in Job {0} for ContentDatabase '{2}'.", base.Name, workItems.Count, contentDatabase.Id));
				
			}

			try
			{
			 
				if(workItems.Count > 0)
				{
					SPWebApplication webApp = base.Parent as SPWebApplication;

					// Go backwards through list so items can removed if necessary.
					for (int i = workItems.Count - 1; i >= 0; i--)
					{
						SPWorkItem workItem = workItems[i];
						if (s_log.IsDebugEnabled)
						{
							s_log.Debug(string.Format("Processing work item {0} ...", workItem.Id));
						}
						using (var processor = new SetupJobProcessor(workItem))
						{
							if (processor.Run())
							{
								if (s_log.IsInfoEnabled)
								{
									s_log.Info("Run successful...");
								}
							}
							else
							{
								if (s_log.IsErrorEnabled)
								{
									s_log.Error("Failed to run ...");
								}
							}

							if (s_log.IsDebugEnabled)
							{
								s_log.Debug("Deleting current WorkItem from active WorkItems ...");
							}
							// The item is removed even after a failed run, so that item is not
							// processed again by this job.
							processor.DeleteWorkItemFrom(workItems);
						}
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				if (s_log.IsErrorEnabled)
				{
					s_log.Error("Error processing WorkItems.", ex);
				}
				// Items not yet reached when the exception occurred stay in the collection.
				return false;
			}
		}

		#endregion
	}
}
