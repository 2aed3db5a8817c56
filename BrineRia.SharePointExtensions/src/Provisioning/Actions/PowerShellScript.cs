/*
 * Runs a PowerShell script as a setup action and turns its first output value into a setup result.
 * Execute checks the security setting, loads any extra assemblies once per instance, resolves the
 * object for the configured Scope and hands both it and the context to the script as variables.
 * The script text comes from the Src file if that yields text, otherwise from the inline Script
 * property. A fresh runspace is opened for every run and disposed afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.Reflection;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using BrineRia.Common.Utils;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [DefaultProperty("Script"), SetupAction("PSScript")]
    public sealed class PowershellScriptSetupAction : SetupAction
    {
        private string scope;
        /// <summary>
        /// Null until the first load attempt, then caches whether every listed assembly loaded; it
        /// is not retried for the life of this instance.
        /// </summary>
        private bool? assembliesLoaded = null;

        public PowershellScriptSetupAction()
            : base("PSScript")
        { 
        }

        [Browsable(true)]
        public SetupProperty Script { get; set; }

        [Browsable(true)]
        public SetupProperty Src { get; set; }

        [Browsable(true)]
        public SetupProperty Assembly { get; set; }

        [Browsable(true)]
        public string Scope
        {
            get { return scope; }
            set { scope = value; }
        }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            // Scripts only run when the context's security features are enabled; otherwise the
            // action is skipped as Ignored.
            if (!BrineRia.SharePointExtensions.Provisioning.Utilities.CommonUtility.AreSecurityFeaturesEnabled(ctx))
            {
                ctx.Log.Error("Executing powershell scripts without elevation condition not allowed. ");
                return SetupActionResult.Ignored;
            }
            if (!EnsureAssemblies(ctx))
            {
                ctx.Log.Error("Failed to load required assemblies");
                return SetupActionResult.Ignored;
            }
            // Scope selects which object of the context is exposed to the script as $setupobject.
            object ctxObj = ctx.GetSubobjectForScope(Scope);
            return Run(ctx, ctxObj);
        }

        private SetupActionResult Run(SetupContext ctx, object ctxObj)
        {
            SetupActionResult result = null;
            Runspace runspace = null;
            try
            {
                InitialSessionState iss = InitialSessionState.CreateDefault();
                // Makes runspace open failures throw, so they land in the catch below as an error
                // result.
                iss.ThrowOnRunspaceOpenError = true;
                runspace = RunspaceFactory.CreateRunspace(iss);
                runspace.Open();

                // Scripts reach the setup context as $setupctx and the scoped object as
                // $setupobject.
                runspace.SessionStateProxy.SetVariable("setupctx", ctx);
                runspace.SessionStateProxy.SetVariable("setupobject", ctxObj);
                string script = null;
                if (Src != null)
                {
                    // Src is evaluated, resolved to a path by the context and read whole; a
                    // missing file throws into the catch and becomes an error result.
                    string scriptPath = ctx.ResolvePath(ctx.Eval(Src));
                    script = System.IO.File.ReadAllText(scriptPath);
                }
                // An empty file falls back to the inline Script text.
                if (string.IsNullOrEmpty(script))
                {
                    script = ctx.Eval(Script);
                }
                if (string.IsNullOrEmpty(script))
                {
                    ctx.Log.Warn("Missing PSScript");
                    // Returning from inside try still runs the finally, so the runspace is
                    // disposed.
                    return null;
                }
                using (Pipeline pipeline = runspace.CreatePipeline(script))
                {
                    Assert.NotNull(pipeline, "no pipeline");
                    // Only the first output object decides the result; later output is ignored,
                    // and output of any other type, or none at all, leaves the result null.
                    Collection<PSObject> vals = pipeline.Invoke();
                    if (vals != null && vals.Count > 0)
                    {
                        PSObject val = vals[0];
                        if (val != null && val.BaseObject != null)
                        {
                            if (val.BaseObject is SetupActionResult)
                            {
                                result = (SetupActionResult)val.BaseObject;
                            }
                            else if (val.BaseObject is bool)
                            {
                                result = SetupActionResult.Create((bool)val.BaseObject);
                            }
                            else if (val.BaseObject is string)
                            {
                                string msg = null;
                                string status = (string)val.BaseObject;
                                SetupResultLevel level;
                                // An empty string counts as Success. Any other string is parsed as
                                // a level, and when it parses to Ignored the string itself is kept
                                // as the message.
                                if (string.IsNullOrEmpty(status))
                                {
                                    level = SetupResultLevel.Success;
                                }
                                else
                                {
                                    level = SetupActionResult.ParseLevel(status);
                                    if (level == SetupResultLevel.Ignored)
                                    {
                                        msg = status;
                                    }
                                }
                                result = SetupActionResult.Create(level, msg);
                            }
                            else if (val.BaseObject is SetupResultLevel)
                            {
                                result = SetupActionResult.Create((SetupResultLevel)val.BaseObject);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ctx.Log.Error("Failed to execute Script", ex);
                // Any failure while opening, reading or running is logged and reported as an error
                // carrying the exception message.
                result = SetupActionResult.CreateError("Failed to execute script: {0}", ex.Message);
            }
            finally
            {
                if (runspace != null)
                {
                    runspace.Dispose();
                }
            }
            return result;
        }

        private bool EnsureAssemblies(SetupContext ctx)
        {
            if (assembliesLoaded != null)
            {
                return assembliesLoaded.Value;
            }
            // Marked true before loading, so when there is no Assembly property later calls return
            // at once without work.
            assembliesLoaded = true;
            if (Assembly == null)
            {
                return assembliesLoaded.Value;
            }
            // Each name is loaded in turn; a failure is logged and clears the flag, but the
            // remaining names are still tried.
            IList<string> assemblies = SetupProperty.GetValueAsStringCollection(Assembly, ctx, false);
            if (assemblies != null)
            {
                foreach (string assemblyName in assemblies)
                {
                    try
                    {
                        System.Reflection.Assembly.Load(assemblyName);
                    }
                    catch (Exception ex)
                    {
                        ctx.Log.Warn(string.Format("Failed to load assembly {0}", assemblyName), ex);
                        assembliesLoaded = false;
                    }
                }
            }
            return assembliesLoaded.Value;
        }
    }
}
