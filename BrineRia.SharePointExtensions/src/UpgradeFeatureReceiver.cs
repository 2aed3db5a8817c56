/*
 * Handles feature upgrade actions by re-registering event receivers against a given assembly on a
 * web, on selected lists, and optionally on every subweb. FeatureUpgrading reads the action
 * parameters and passes them to ProcessUpgrade, which calls EventReceiverUtility for the web and
 * lists and then recurses into subwebs when the scope asks for it. Only the EventReceivers action
 * does any work; other action names are ignored.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions
{
    public sealed class UpgradeFeatureReceiver : SPFeatureReceiver
    {
        static ILog s_log = LogFactory.GetLogger(typeof(UpgradeFeatureReceiver));

        private const string UpgradeEventReceiverAction = "EventReceivers";
        private const string UpgradeAssemblyParameter = "Assembly";
        private const string UpgradeListsParameter = "Lists";
        private const string UpgradeWebParameter = "Web";
        private const string UpgradeScopeParameter = "Scope";
        public UpgradeFeatureReceiver()
        {
        }

        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters)
        {
            // Without a web there is nothing to upgrade, so the method returns without logging or
            // error.
            SPWeb web = FeatureUtility.GetFeatureWeb(properties.Feature);
            if (web == null)
            {
                return;
            }

            if (s_log.IsDebugEnabled) { s_log.Debug(string.Format("Feature {1} upgrading for web {0} started.", web.Url, properties.Feature.DefinitionId)); }

            try
            {
                // Upgrade all list level event receivers
                if (upgradeActionName.Equals(UpgradeEventReceiverAction, StringComparison.InvariantCultureIgnoreCase))
                {
                    string assemblyName = parameters.ContainsKey(UpgradeAssemblyParameter) ?
                        parameters[UpgradeAssemblyParameter] : string.Empty;

                    // A missing or empty Assembly parameter stops the upgrade with an exception,
                    // which the catch below logs and rethrows.
                    if (string.IsNullOrEmpty(assemblyName))
                    {
                        throw new Exception("Missing assembly name for upgrade");
                    }

                    if (s_log.IsInfoEnabled) { s_log.Info(string.Format("Upgrading all eventreceivers to assembly {1} for web {0} .", web.Url, assemblyName)); }
                    bool upgradeWeb = false;
                    string scope = null;
                    if (parameters.ContainsKey(UpgradeScopeParameter))
                    {
                        scope = parameters[UpgradeScopeParameter];
                    }
                    string upgradeWebParameter;
                    if (parameters.ContainsKey(UpgradeWebParameter))
                    {
                        upgradeWebParameter = parameters[UpgradeWebParameter];
                        // Boolean.Parse accepts only true or false in any letter case, so a value
                        // such as yes throws FormatException and fails the upgrade.
                        upgradeWeb = Boolean.Parse(upgradeWebParameter);
                    }

                    string upgradeList = null;
                    if (parameters.ContainsKey(UpgradeListsParameter))
                    {
                        upgradeList = parameters[UpgradeListsParameter];
                    }

                    ProcessUpgrade(web, assemblyName, upgradeWeb, upgradeList, scope);
                }
            }
            catch (Exception e)
            {
                if (s_log.IsWarnEnabled) { s_log.Warn(string.Format("Resetting MasterUrl {1} or CustomMasterUrl {2}  for web {0} failed.", web.Url, web.MasterUrl, web.CustomMasterUrl), e); }
                // Rethrowing passes the failure on to the caller after it has been logged.
                throw;
            }
        }

        private void ProcessUpgrade(SPWeb web, string assemblyName, bool upgradeWeb, string upgradeList, string scope)
        {
            if (upgradeWeb)
            {
                EventReceiverUtility.UpgradeWebEventReceivers(web, assemblyName);
            }

            if (!string.IsNullOrEmpty(upgradeList))
            {
                // An asterisk is passed on as a null filter.
                if (upgradeList == "*")
                {
                    EventReceiverUtility.UpgradeAllListEventReceivers(web, assemblyName, null);
                }
                else
                {
                    // Titles are matched exactly and case-sensitively; for example
                    // "Documents;Tasks" selects lists titled Documents and Tasks but not one
                    // titled documents.
                    var listNames = upgradeList.Split(';');
                    EventReceiverUtility.UpgradeAllListEventReceivers(web, assemblyName, (list) => Array.IndexOf(listNames, list.Title) >= 0);
                }
            }

            // Scope is compared without regard to case, so recursive also works; a missing scope
            // limits the upgrade to the current web.
            if (string.Equals(scope, "RECURSIVE", StringComparison.OrdinalIgnoreCase))
            {
                // Each subweb is processed with the same parameters, recursing to every depth the
                // current user can see, and is disposed in finally even when its upgrade throws.
                foreach (SPWeb subWeb in web.GetSubwebsForCurrentUser())
                {
                    try
                    {
                        ProcessUpgrade(subWeb, assemblyName, upgradeWeb, upgradeList, scope);
                    }
                    finally
                    {
                        subWeb.Dispose();
                    }
                }
            }
        } 
    }

}
