/*
 * Runs a list of child setup actions in order and returns the most severe result among them. Null
 * results are skipped. A Fatal result stops the loop at once. A child that throws is logged, and
 * the loop goes on unless that child has OnError set, in which case the exception is rethrown.
 */
using System;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    internal static class SetupActionUtility
    {
        internal static SetupActionResult ExecuteActions(SetupAction executor, System.Collections.Generic.IList<SetupAction> actions, SetupContext ctx)
        {
            // A null or empty list returns null rather than a result.
            if (actions == null || actions.Count == 0)
            {
                return null;
            }

            if (ctx.Log.IsDebugEnabled)
            {
                ctx.Log.Debug(string.Format("Execute {0} actions in Action {1}", actions.Count, executor.ActionName));
            }

            SetupActionResult result = null;

            foreach (SetupAction action in actions)
            {
                try
                {

                    var res = action.Setup(ctx);
                    if (res != null)
                    {
                        if (ctx.Log.IsInfoEnabled)
                        {
                            ctx.Log.Info(string.Format("Action result={0}: {1}", res.Level, res.Message));
                        }

                        // A Fatal result becomes the outcome, and no further action runs.
                        if (res.Level == SetupResultLevel.Fatal)
                        {
                            result = res;
                            break;
                        }
                        else if (result == null || res.Level >= result.Level)
                        {
                            result = res;
                        }
                    }

                }
                catch (Exception ex)
                {
                    if (ctx.Log.IsErrorEnabled)
                    {
                        // The message names the executor, not the child action that failed.
                        ctx.Log.Error(string.Format("Failed to execute action '{0}'.", executor.ActionName), ex);
                    }
                    // With OnError set, the exception propagates and ends the loop. Without it,
                    // the failure leaves the result unchanged and the next action runs.
                    if (action.OnError != null)
                    {
                        throw;
                    }
                }
            }
            return result;
        }

        internal static string GetActionName(SetupAction setupAction)
        {
            // The name is read from the attribute on the action's concrete type.
            return RuleAttributeHelper.GetActionName(setupAction.GetType());
        }
    }
}
