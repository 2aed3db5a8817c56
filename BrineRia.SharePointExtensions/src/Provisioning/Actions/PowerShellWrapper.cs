/*
 * Adds a distributed cache host by running the Add-CacheHost cmdlet in a PowerShell runspace that
 * has the Microsoft.SharePoint.PowerShell snap-in loaded. AddCacheHost gets a pipeline from
 * GetPipeLine, adds Add-CacheHost to it and invokes it. GetPipeLine opens a new runspace through
 * CreatePSRunSpace. Only on the first call in the process, tracked by a static flag, it also
 * queues Use-CacheCluster, so that command runs ahead of Add-CacheHost in the same invocation.
 * Each of the three methods logs any exception with its inputs and rethrows it, so callers still
 * see the original failure.
 */
using System;
using System.Management.Automation;
using BrineRia.Common.Logging;
using System.Management.Automation.Runspaces;
using Microsoft.SharePoint;
namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// To invoke Cache provisioning via  powershell
    /// </summary>
    internal sealed class PowerShellWrapper
    {
        /// <summary>
        /// One logger shared by all calls, created once per type.
        /// </summary>
        private static ILog s_log = LogFactory.GetLogger(typeof(PowerShellWrapper));
        /// <summary>
        /// Shared across every call in the AppDomain. It is set as soon as Use-CacheCluster is
        /// queued, not after that command runs, so every later pipeline omits it even if the first
        /// invocation threw.
        /// </summary>
        private static bool s_IsPipeLineInitialized = false;

        /// <summary>
        /// Adding cache host To Specified Box
        /// </summary>
        /// <param name="provider">Cache Host Provider</param>
        /// <param name="connectionString">Cache Host Connection String</param>
        /// <param name="serviceAccount">Cache Host service Account</param>
        internal static void AddCacheHost(string provider, string connectionString, string serviceAccount)
        {
            try
            {
                s_log.Debug("Calling AddCacheHost with parameters provider: '{0}' , connectionString: '{1}' ,serviceAccount: '{2}'.");
                // The using block disposes the pipeline once Invoke returns or throws; the
                // runspace it was created from is not disposed here.
                using (var psPipeLine = GetPipeLine(provider, connectionString))
                {
                    Command psCmd = new Command("Add-CacheHost");
                    psCmd.Parameters.Add("Provider", provider);
                    psCmd.Parameters.Add("ConnectionString", connectionString);
                    psCmd.Parameters.Add("Account", serviceAccount);
                    psPipeLine.Commands.Add(psCmd);
                    // Invoke runs the queued commands in order. On the first call the pipeline
                    // already holds Use-CacheCluster, so the cluster is selected before
                    // Add-CacheHost runs.
                    var result = psPipeLine.Invoke();
                }
                s_log.Info(string.Format("Successfully executed AddCacheHost with parameters provider: '{0}' , connectionString: '{1}' ,serviceAccount: '{2}'.", provider, connectionString, serviceAccount));
            }
            catch (Exception ex)
            {
                // The bare throw keeps the original stack trace after the exception has been
                // logged with the full parameter set.
                s_log.Error(string.Format("Unexpected error while executing AddCacheHost with parameters provider: '{0}' , connectionString: '{1}' , serviceAccount: '{2}'. Exception: '{3}' ", provider, connectionString, serviceAccount, ex.ToString()), ex);
                throw;
            }
        }

        /// <summary>
        /// Provide Power Shell Pipeline
        /// </summary>
        /// <param name="provider"> Put Cache Host Details</param>
        /// <param name="connectionString">cache host connection string</param>
        /// <returns> Power Shell Pipe Line Object</returns>

        private static Pipeline GetPipeLine(string provider, string connectionString)
        {
            Pipeline pipeLine;
            try
            {
                s_log.Debug("Calling GetPipeLine with parameters provider: '{0}' , connectionString: '{1}')");
                // Each call opens a fresh runspace, so no session state carries over between
                // pipelines apart from the static flag.
                var runSpace = CreatePSRunSpace();
                var pPipeLine = runSpace.CreatePipeline();
                // Use-CacheCluster is queued only the first time. Later pipelines contain only the
                // command the caller adds.
                if (!s_IsPipeLineInitialized)
                {
                    Command initialCmd = new Command("Use-CacheCluster");
                    initialCmd.Parameters.Add("Provider", provider);
                    initialCmd.Parameters.Add("ConnectionString", connectionString);
                    pPipeLine.Commands.Add(initialCmd);
                    s_IsPipeLineInitialized = true;
                }
                s_log.Debug("Successfully executed GetPipeLine with parameters provider: '{0}' , connectionString: '{1}'");
                pipeLine = pPipeLine;
            }
            catch (Exception ex)
            {
                // Logs the failure with both inputs before rethrowing to AddCacheHost, which logs
                // it again and rethrows.
                s_log.Error(string.Format("Unexpected error while executing GetPipeLine with paramaters provider: '{0}' , connectionString: '{1}'. Exception: '{2}'.", provider, connectionString, ex.ToString()), ex);
                throw;
            }
            return pipeLine;
        }
        /// <summary>
        ///  Create Power Shell Multi Threaded RunSpace
        /// </summary>
        /// <returns>PowerShell RunSpace Object</returns>

        private static Runspace CreatePSRunSpace()
        {
            Runspace runSpace;
            try
            {
                // CreateDefault supplies the standard command set, and the SharePoint snap-in is
                // imported on top of it so the cache cmdlets can be resolved.
                InitialSessionState iss = InitialSessionState.CreateDefault();
                PSSnapInException snapInException;
                iss.ImportPSSnapIn("Microsoft.SharePoint.PowerShell", out snapInException);
                // With this flag set, Open throws if the session state fails to load, instead of
                // returning a runspace that cannot run the cmdlets.
                iss.ThrowOnRunspaceOpenError = true;
                Runspace rs = RunspaceFactory.CreateRunspace(iss);
                // Open runs synchronously, so the runspace is ready before any pipeline is created
                // from it.
                rs.Open();
                s_log.Info("Successfully loaded Microsoft.SharePoint.PowerShell.");
                runSpace = rs;
            }
            catch (Exception ex)
            {
                s_log.Error("Unexpected error while importing DistributedCacheAdministration & DistributedCacheConfiguration modules. ", ex);
                throw;
            }
            return runSpace;
        }
    }
}
